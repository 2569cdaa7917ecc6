/*
 * Describes one file transfer: description and location, transfer type and status with read-only
 * names, a message, total and completed lengths, and start and finish times.
 */
using System;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.CloudOperations;

namespace Sytetor.Backup.Desktop.APIService.Models.Common
{
    public class FileTransferItemDto
    {
        public string Description { get; set; }
        public string Location { get; set; }
        public FileTransferType TransferType { get; set; }
        public string TransferTypeName => TransferType.ToString();
        public FileTransferStatus Status { get; set; }
        public string StatusName => Status.ToString();
        public string Message { get; set; }
        public long TotalLength { get; set; }
        public long CompletedLength { get; set; }
        /// <summary>
        /// Both timestamps are nullable, so a transfer that has not started or finished can leave
        /// them null.
        /// </summary>
        public DateTime? StartedAt { get; set; }
        public DateTime? FinishedAt { get; set; }

    }
}
