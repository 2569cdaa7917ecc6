/*
 * The shared base for files and folders under management. It adds sync time, cloud id, parent
 * folder, monitored root and four status columns to the file-system entry columns. Beside these it
 * keeps NotMapped ensure state: IsEnsured, ReEnsureNeeded, a count of ensures performed, a
 * Restored flag and the instant sync mark. The two Mark methods reset that state in different
 * ways. Subclasses such as File extend the reset.
 */
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Base;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;
using System.ComponentModel.DataAnnotations.Schema;
using ManagedFileSystemEntryType = Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.ManagedFileSystemEntry.ManagedFileSystemEntryType;
using ManagedFileSystemEntryMonitoringStatus = Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.ManagedFileSystemEntry.ManagedFileSystemEntryMonitoringStatus;
using ManagedFileSystemEntryPersistencyStatus = Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.ManagedFileSystemEntry.ManagedFileSystemEntryPersistencyStatus;
using ManagedFileSystemEntrySynchronizationStatus = Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.ManagedFileSystemEntry.ManagedFileSystemEntrySynchronizationStatus;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model
{
    public class ManagedFileSystemEntry : FileSystemEntry, IEntity<long>
    {
        [Column(Order = 9)]
        public virtual DateTime? SynchedAt { get; set; }

        [Column(Order = 10)]
        public virtual long? CloudId { get; set; }

        [Column(Order = 11)]
        public virtual long? ParentId { get; set; }

        /// <summary>
        /// ParentId is the key behind this navigation. A null ParentId means no parent folder is
        /// linked.
        /// </summary>
        [ForeignKey(nameof(ParentId))]
        public Folder Parent { get; set; }

        [Column(Order = 12)]
        public virtual long? MonitoredFolderId { get; set; }

        [Column(Order = 13)]
        public virtual ManagedFileSystemEntryType ManagedType { get; set; }

        [Column(Order = 14)]
        public virtual ManagedFileSystemEntryMonitoringStatus MonitoringStatus { get; set; }

        [Column(Order = 15)]
        public virtual ManagedFileSystemEntryPersistencyStatus PersistencyStatus { get; set; }

        [Column(Order = 16)]
        public virtual ManagedFileSystemEntrySynchronizationStatus SynchronizationStatus { get; set; }

        // -- Operational data  -- //

        [NotMapped]
        public bool HasPhysicalChanges { get; set; }

        /// <summary>
        /// IsEnsured, ReEnsureNeeded and EnsuresPerformed are changed together by the two Mark
        /// methods. Setting them one by one can leave a combination neither method produces.
        /// </summary>
        [NotMapped]
        public bool IsEnsured { get; set; }

        [NotMapped]
        public bool ReEnsureNeeded { get; set; }

        /// <summary>
        /// A byte, so the counter holds 0 to 255. It is reset to zero only in MarkAsNotEnsured.
        /// </summary>
        [NotMapped]
        public byte EnsuresPerformed { get; set; }

        /// <summary>
        /// Restored changes which cloud version File treats as the last active one.
        /// </summary>
        [NotMapped]
        public bool Restored { get; set; }

        /// <summary>
        /// The shell mark of the entry, worked out by the last indexing pass.
        /// </summary>
        [NotMapped]
        public FolderBackup.Model.FilesystemEntryInstantSyncStatus SynchStatusInstant { get; set; }

        /// <summary>
        /// Clears IsEnsured and raises ReEnsureNeeded, but keeps EnsuresPerformed. So the count
        /// carries over into the next ensure.
        /// </summary>
        public virtual void MarkAsReEnsureNeeded()
        {
            IsEnsured = false;
            ReEnsureNeeded = true;
        }

        /// <summary>
        /// A full reset: the counter goes to zero and both flags are cleared, so no re-ensure is
        /// requested. Overrides should call this base method to keep the reset complete.
        /// </summary>
        public virtual void MarkAsNotEnsured()
        {
            EnsuresPerformed = 0;

            IsEnsured = false;
            ReEnsureNeeded = false;
        }

        /// <summary>
        /// For example, Id 3, Path "C:\a" and CloudId 9 with IsEnsured false give
        /// "3-C:\a|CloudId:9|IsEnsured:False". A null CloudId prints as empty.
        /// </summary>
        public override string ToString()
        {
            return $"{Id}-{Path}|{nameof(CloudId)}:{CloudId}|{nameof(IsEnsured)}:{IsEnsured}";
        }
    }
}
