/*
 * Per-file synchronization record: id, name, path, success flag, sync time, length and a progress
 * value.
 */
using System;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Models
{
    public class SynchronizationInfo
    {
        public long FileId { get; set; }

        public string FileName { get; set; }

        public string Path { get; set; }

        public bool IsSuccessful { get; set; }

        public DateTime SyncTime { get; set; }

        public long Length { get; set; }

        public double Progress { get; set; }
    }
}
