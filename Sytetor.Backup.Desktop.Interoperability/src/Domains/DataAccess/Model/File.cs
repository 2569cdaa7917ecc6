/*
 * The persisted record of a backed-up file. It adds version, hash and signature columns to the
 * managed entry columns. It also holds run-time cloud data that is never stored: the cloud file,
 * its version list, and the last, last-active and last-base versions derived from them.
 * MarkAsNotEnsured drops the cached cloud data along with the ensure flags. RestoreVolatileState
 * copies all of this in-memory state from another instance of the same file onto this one.
 */
using Microsoft.EntityFrameworkCore;
using Sytetor.Backup.Desktop.Interoperability.Base.Audit;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.File;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Base;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Model;
using System.ComponentModel.DataAnnotations.Schema;
using FileInfo = Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.File.FileInfo;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model
{

    /// <summary>
    /// The composite index on DeletedAt and SynchedAt serves queries that filter on both columns
    /// together.
    /// </summary>
    [Index(nameof(Id))]
    [Index(nameof(MonitoredFolderId))]
    [Index(nameof(DeletedAt), nameof(SynchedAt))]
    public class File : ManagedFileSystemEntry, IIdentifiableByNumber, IEntityWithVolatileState<long, File>
    {
        // Real data
        [Column(Order = 17)]
        public int VersionNumber { get; set; }

        [Column(Order = 18)]
        public string Hash { get; set; }

        [Column(Order = 19)]
        public string SignatureId { get; set; }

        [Column(Order = 20)]
        public string SignatureHash { get; set; }

        [Column(Order = 21)]
        public string LastBaseSignatureHash { get; set; }

        [Column(Order = 25)]
        public VersionLimitingLevel VersionLimitingLevel { get; set; }

        [Column(Order = 26)]
        public FileVersioningType FileVersioningType { get; set; }

        [Column(Order = 27)]
        public Guid? Uuid { get; set; }

        public ICollection<FileExceptionHistory> ExceptionHistory { get; set; }

        // Operational data
        [NotMapped]
        public FileInfo CloudFile { get; set; }

        [NotMapped]
        public List<FileVersionInfo> CloudVersions { get; set; }

        /// <summary>
        /// Null when CloudVersions is null. Otherwise it picks the entry with the highest
        /// VersionNumber, whatever its type or status.
        /// </summary>
        [NotMapped]
        public FileVersionInfo CloudLastVersion => CloudVersions?.MaxBy(version => version.VersionNumber);

        /// <summary>
        /// When not Restored, only versions with StatusId 2 are considered. When Restored, any
        /// status counts. For example, with versions 1 and 2 at status 2 and version 3 at another
        /// status, the result is 2 normally and 3 once Restored is set.
        /// </summary>
        [NotMapped]
        public FileVersionInfo CloudLastActiveVersion => !Restored ? CloudVersions?.Where(v => v.StatusId == 2).MaxBy(v => v.VersionNumber) : CloudLastVersion;

        /// <summary>
        /// Prefers the newest entry in CloudFile.Bases. The code falls back to the newest
        /// CloudVersions entry whose VersionType is "base" only when that first expression yields
        /// null, for instance because CloudFile or its Bases is null.
        /// </summary>
        [NotMapped]
        public FileVersionInfo CloudLastBaseVersion => CloudFile?.Bases?.MaxBy(@base => @base.VersionNumber) ?? CloudVersions?.Where(version => version.VersionType == "base").MaxBy(version => version.VersionNumber);

        [NotMapped]
        public string CurrentHash { get; set; }

        [NotMapped]
        public DateTime CurrentHashDate { get; set; }

        [NotMapped]
        public FilesystemChangeDetectionSource? ChangeDetectedBy { get; set; } // Not mapped   - Run-time information, not persisted

        [NotMapped]
        public FileRecoveryMode? CurrentRecoveryMode { get; set; }  // Not mapped   - Run-time information, not persisted

        /// <summary>
        /// Overrides the base reset. The counter and ensure flags go first, then the cached cloud
        /// data, so the next pass must fetch the cloud side again.
        /// </summary>
        public override void MarkAsNotEnsured()
        {
            base.MarkAsNotEnsured();

            // Clear empties the list object in place. Any other File that received the same list
            // through RestoreVolatileState sees it emptied too.
            CloudVersions?.Clear(); // Clear the cache

            CloudFile = null; // Clear the cache
        }

        /// <summary>
        /// Copies only NotMapped run-time state from source, and leaves persisted columns as they
        /// are. Parent is taken only when this instance has none. CloudVersions and CloudFile are
        /// assigned by reference, so both instances share the same objects afterwards.
        /// </summary>
        public void RestoreVolatileState(File source)
        {
            Parent ??= source.Parent;
            HasPhysicalChanges = source.HasPhysicalChanges;
            IsEnsured = source.IsEnsured;
            ReEnsureNeeded = source.ReEnsureNeeded;
            EnsuresPerformed = source.EnsuresPerformed;
            Restored = source.Restored;

            CloudFile = source.CloudFile;
            CloudVersions = source.CloudVersions;
            CurrentHash = source.CurrentHash;
            CurrentHashDate = source.CurrentHashDate;
            ChangeDetectedBy = source.ChangeDetectedBy;
            CurrentRecoveryMode = source.CurrentRecoveryMode;
        }
    }
}
