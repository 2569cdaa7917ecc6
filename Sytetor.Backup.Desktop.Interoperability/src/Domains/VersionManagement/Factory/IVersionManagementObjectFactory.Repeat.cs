/*
 * Contract for building version entries from a file record, either from the record alone or from
 * prepared version and signature streams, a real length and an optional content generator, plus a
 * default signatures folder.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.Models;
using Sytetor.Backup.Desktop.Interoperability.Utility.Streams;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.Factory
{
    public interface IVersionManagementObjectFactory : IObjectFactory
    {
        /// <summary>
        /// Default interface member recomputed on every read, so it follows the current
        /// WorkspacePathS value.
        /// </summary>
        public string SignaturesLocation => Path.Join(IRuntimeInfo.WorkspacePathS, @"Signatures");

        VersionInfo CreateVersionObject(Interoperability.Domains.DataAccess.Model.File @file, VersionType versionType, VersionContentType contentType = VersionContentType.File);

        /// <summary>
        /// When the optional arguments are omitted, uuid arrives as null, versionNumber as 0 and
        /// the generator as null.
        /// </summary>
        VersionInfo CreateVersionObject(
            Interoperability.Domains.DataAccess.Model.File file,
            VersionType versionType,
            StreamBase versionStream,
            StreamBase signatureStream,
            long realLength,
            Guid? uuid = null,
            int versionNumber = 0,
            Func<Stream, Stream, CancellationToken, Task<long>> backupContentGenerator = null
        );
    }
}
