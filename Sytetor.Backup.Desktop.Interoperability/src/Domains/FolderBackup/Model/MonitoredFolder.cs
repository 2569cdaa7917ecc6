/*
 * Model of a folder under backup, with counts and lengths, origin, sync status and reason. Its
 * list of entries is kept in a private field reached through GetEntries, SetEntries and
 * ClearEntries rather than through a property. UpdateLastModifiedAt only moves LastModifiedAt
 * forward, reading the folder's write time from disk when no value is given.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Audit;
using Sytetor.Backup.Desktop.Interoperability.Base.Factory;
using System;
using System.Collections.Generic;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Model
{
    public class MonitoredFolder
    {
        public long Id
        {
            get;
            set;
        }

        public bool IsFromPolicy
        {
            get;
            set;
        }

        public string Name
        {
            get;
            set;
        }

        public string Path
        {
            get;
            set;
        }

        public long TotalLength
        {
            get;
            set;
        }

        public long MonitoredLength
        {
            get;
            set;
        }

        public int MonitoredFileCount
        {
            get;
            set;
        }

        public int TotalFileCount
        {
            get;
            set;
        }

        public AssetOrigin Origin
        {
            get;
            set;
        }

        public FolderSynchronizationStatusInfo Status
        {
            get;
            set;
        }

        public SyncReason? SyncReason
        {
            get;
            set;
        }

        /// <summary>
        /// A null SyncReason yields an empty string, since ToString on an empty nullable returns
        /// empty.
        /// </summary>
        public string SyncReasonName
        {
            get { return SyncReason.ToString(); }
        }

        public int MonitoringStatus
        {
            get;
            set;
        }

        public DateTime? LastModifiedAt
        {
            get;
            set;
        }

        /// <summary>
        /// Null means no entry list is held; ClearEntries returns the folder to that state.
        /// </summary>
        private IEnumerable<FileSystemEntryDescriptor>? _entries;

        public IEnumerable<FileSystemEntryDescriptor>? GetEntries()
        {
            return _entries;
        }

        public void SetEntries(IEnumerable<FileSystemEntryDescriptor>? value)
        {
            _entries = value;
        }

        public void ClearEntries()
        {
            _entries = null;
        }

        /// <summary>
        /// Uses the given value or the directory's LastWriteTime. If reading it throws, the shared
        /// default for a corrupt write time is used instead. LastModifiedAt changes only when unset
        /// or older. Example: stored noon and disk time 11:00 leaves noon in place.
        /// </summary>
        public void UpdateLastModifiedAt(DateTime? value = null)
        {
            var lastWriteTime = DateTime.MinValue;
            try
            {
                lastWriteTime = value ?? new DirectoryInfo(Path).LastWriteTime;
            }
            catch (Exception)
            {
                lastWriteTime = Extensions.FileSystemExtensions.DefaultValueForCorruptLastWriteTime;
            }

            if (!LastModifiedAt.HasValue || LastModifiedAt < lastWriteTime)
            {
                LastModifiedAt = lastWriteTime;
            }
        }
    }

    /// <summary>
    /// Progress snapshot of a folder sync: status text plus CurrentFile out of TotalFileCount.
    /// </summary>
    public class FolderSynchronizationStatusInfo
    {
        public string SyncStatus
        {
            get;
            set;
        }

        public int CurrentFile
        {
            get;
            set;
        }

        public int TotalFileCount
        {
            get;
            set;
        }
    }
}
