/*
 * Maps a persisted entity to an EntityActivityKey made of its Id and an EntityType tag chosen from
 * its runtime class. GetActivityKey needs no state and can be called on any BaseEntity<long>. Only
 * the classes listed in its switch are accepted, so a new entity class needs a matching case and
 * EntityType value here or it will throw.
 */
using System;
using System.Linq;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Base;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Configuration = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.Configuration;
using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;

namespace Sytetor.Backup.Desktop.Interoperability.Extensions
{
    public static class EntityExtensions
    {
        /// <summary>
        /// A null entity fails at the Id read with a NullReferenceException before any type is
        /// checked, because extension methods can be called on a null receiver.
        /// </summary>
        public static EntityActivityKey GetActivityKey(this BaseEntity<long> entity)
        {
            var key = entity.Id;

            EntityType entityType;
            // Type patterns are tried from top to bottom and the first match wins. An entity whose
            // class matches more than one case, for instance through inheritance, gets the tag of
            // the earlier case.
            switch (entity)
            {
                case Configuration:
                    entityType = EntityType.Configuration;
                    break;
                case DatabaseBackupItem:
                    entityType = EntityType.DatabaseBackupItem;
                    break;
                case DatabaseBackupTask:
                    entityType = EntityType.DatabaseBackupTask;
                    break;
                case DbBackupHistory:
                    entityType = EntityType.DbBackupHistory;
                    break;
                case File:
                    entityType = EntityType.File;
                    break;
                case FileExceptionHistory:
                    entityType = EntityType.FileExceptionHistory;
                    break;
                case FileHistory:
                    entityType = EntityType.FileHistory;
                    break;
                case Folder:
                    entityType = EntityType.Folder;
                    break;
                case ManagedFileSystemEntry:
                    entityType = EntityType.ManagedFileSystemEntry;
                    break;
                case Installation:
                    entityType = EntityType.Installation;
                    break;
                case Lookup:
                    entityType = EntityType.Lookup;
                    break;
                case PartInfo:
                    entityType = EntityType.PartInfo;
                    break;
                case ReinstallTask:
                    entityType = EntityType.ReinstallTask;
                    break;
                case RestoreData:
                    entityType = EntityType.RestoreData;
                    break;
                case RestoreTask:
                    entityType = EntityType.RestoreTask;
                    break;
                case TaskBase:
                    entityType = EntityType.TaskBase;
                    break;
                case TaskParameter:
                    entityType = EntityType.TaskParameter;
                    break;
                case TaskSchedule:
                    entityType = EntityType.TaskSchedule;
                    break;
                case TempArchive:
                    entityType = EntityType.TempArchive;
                    break;
                case UploadTask:
                    entityType = EntityType.UploadTask;
                    break;
                // DataTransferMonitor is named with its namespace because it comes from the
                // FileSystem model rather than the DataAccess model imported above.
                case Domains.FileSystem.Model.CloudOperations.DataTransferMonitor:
                    entityType = EntityType.DataTransferMonitor;
                    break;
                // Any runtime class not listed above ends here with ArgumentOutOfRangeException.
                default:
                    throw new ArgumentOutOfRangeException(nameof(entity));
            }

            return new EntityActivityKey(key, entityType);
        }
    }
}
