/*
 * The persisted record of a backed-up folder. It reuses the managed entry columns and adds flags
 * for policy, known and service folders, a known-folder path and a last-modified time. It also
 * holds run-time fields that are never stored: the cloud folder, the change source, an existence
 * flag, a new path and a total file count.
 */
using Microsoft.EntityFrameworkCore;
using Sytetor.Backup.Desktop.Interoperability.Base.Audit;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Folder;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Base;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Model;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations.Schema;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model
{
    [Index(nameof(Id))]
    [Index(nameof(MonitoredFolderId))]
    public class Folder : ManagedFileSystemEntry, IEntity<long>, IIdentifiableByNumber
    {

        /// <summary>
        /// Extension and Length are overridden only to mark them NotMapped, so the folder table has
        /// no columns for them even though the base type maps them.
        /// </summary>
        [NotMapped]
        public override string Extension { get; set; }

        [NotMapped]
        public override long Length { get; set; }

        [Column(Order = 17)]
        public bool IsPolicyFolder { get; set; }

        [Column(Order = 18)]
        public bool IsKnownFolder { get; set; }

        [Column(Order = 19)]
        [DefaultValue(false)]
        public string KnownFolderPath { get; set; }

        [Column(Order = 20)]
        [DefaultValue(false)]
        public bool IsServiceFolder { get; set; }


        [Column(Order = 21)]
        [DefaultValue(false)]
        public DateTime? LastModifiedAt { get; set; }

        /// <summary>
        /// NotMapped, so the count has to be computed again after each load and is never read from
        /// the table.
        /// </summary>
        [NotMapped]
        public long TotalFileCount { get; set; }

        // -- Operational data  -- //

        [NotMapped]
        public FolderInfo CloudFolder { get; set; }

        [NotMapped]
        public FilesystemChangeDetectionSource? ChangeDetectedBy { get; set; } // Not mapped   - Run-time field, not persisted

        /// <summary>
        /// IsExist and NewPath are run-time only. Their values are lost whenever the folder is
        /// reloaded from the database.
        /// </summary>
        [NotMapped]
        public bool IsExist { get; set; }

        [NotMapped]
        public string NewPath { get; set; }
    }
}
