/*
 * Describes a download operation delivered in parts: the file name, the number of parts, the byte
 * count to write, its identifiers and its timestamps. All properties bind by their own names.
 */
using System;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;
using Newtonsoft.Json;
using OperatingSystem = System.OperatingSystem;
using System.IO;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model.CommunicationModule;
using Microsoft.Win32.SafeHandles;
using System.Runtime.Versioning;
using Sytetor.Backup.Desktop.Interoperability.Domains.Localization.Model;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.File
{
    public class UsnFileDownloadOperation
    {
        /// <summary>
        /// A long, so byte counts beyond the int range fit.
        /// </summary>
        public long BytesToWriteOnDisk { get; set; }
        public string FileName { get; set; }
        public string Uuid { get; set; }
        /// <summary>
        /// An int part count, separate from the string Uuid and the long OperationId that identify
        /// the operation.
        /// </summary>
        public int TotalPartCount { get; set; }
        public long OperationId { get; set; }
        public DateTimeOffset UpdatedAt { get; set; }
        public DateTimeOffset CreatedAt { get; set; }
    }
}
