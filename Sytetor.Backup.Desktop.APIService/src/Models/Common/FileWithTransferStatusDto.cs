/*
 * Combines a file's stored details (id, name, length, path, sync time, local and cloud presence)
 * with its active cloud versions and an optional transfer item.
 */
using System;
using System.Collections.Generic;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.CloudOperations;

namespace Sytetor.Backup.Desktop.APIService.Models.Common
{
    public class FileWithTransferStatusDto
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public long Length { get; set; }
        public string Path { get; set; }
        public DateTime? SynchedAt { get; set; }
        public bool ExistsLocally { get; set; }
        public bool ExistsInCloud { get; set; }
        public IEnumerable<FileVersionDto> ActiveCloudVersions { get; set; }

        #region Transfer Status

        /// <summary>
        /// Stays null when no transfer item has been assigned.
        /// </summary>
        public FileTransferItemDto TransferStatus { get; set; }

        #endregion
    }
}
