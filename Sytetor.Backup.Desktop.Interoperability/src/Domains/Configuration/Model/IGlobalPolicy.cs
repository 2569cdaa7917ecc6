/*
 * Declares the global policy settings as read-only members, with
 * ApplicationStatusDeepRefreshInterval as the only settable one.
 */
#region

using System;
using Sytetor.Backup.Desktop.Interoperability.Base.Configuration;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Event;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Tools;

#endregion

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model
{
    public interface IGlobalPolicy : IConfigurationObject<GlobalPolicy>
    {
        string[] EmailFileExtensions { get; }
        int OnInitializationErrorRetryCount { get; }
        TimeSpan ApplicationStatusRefreshInterval { get; }
        TimeSpan ApplicationStatusDeepRefreshInterval { get; set; }
        string WorkspacePath { get; }
        /// <summary>
        /// This is a default interface member, so implementers that do not supply their own get
        /// Zstd, reachable only through the interface.
        /// </summary>
        CompressionAlgorithm FileCompressionAlgorithm => CompressionAlgorithm.Zstd;
    }
}
