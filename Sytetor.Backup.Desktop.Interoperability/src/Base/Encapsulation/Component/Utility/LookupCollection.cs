/*
 * Provides lookup records for task types, backup task statuses and database server types, loaded
 * on demand, plus fixed groupings of those statuses. Each single-lookup property asks the injected
 * repository for one group-and-value pair the first time it is read, blocks on the task's Result,
 * and keeps the answer in its own backing field so later reads skip the repository. The array
 * properties build fresh arrays from those single properties on every read, so the first read of
 * one can set off several repository calls. The repository must stay usable for as long as any
 * lookup is still unloaded.
 */
using System.ComponentModel.DataAnnotations;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Lookup;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.TaskScheduling.Models;
using Sytetor.Backup.Desktop.Interoperability.Extensions;

namespace Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component.Utility
{
    /// <summary>
    /// An instance holds its own cached lookups, so code that shares one instance avoids repeated
    /// queries, while a new instance starts with every field empty.
    /// </summary>
    public class LookupCollection : ILookupCollection
    {
        /// <summary>
        /// Queried only from the property getters; a null result leaves the matching backing field
        /// null, so the next read of that property queries again.
        /// </summary>
        private readonly IDataEntityRepository<Lookup, long> _lookupRepository;
        /// <summary>
        /// One cache slot per lookup property; each stays null until its property is first read,
        /// and none is ever cleared, so a loaded lookup is reused for the life of this instance.
        /// </summary>
        private Lookup _taskTypeDatabaseBackupTask;
        private Lookup _databaseBackupStatusLocalUpdating;
        private Lookup _databaseBackupStatusCreated;
        private Lookup _databaseBackupStatusInProgress;
        private Lookup _databaseBackupStatusRunning;
        private Lookup _databaseBackupStatusLocalBackupCreated;
        private Lookup _databaseBackupStatusVersionForLocalBackupCreated;
        private Lookup _databaseBackupStatusWaitingForUpload;
        private Lookup _databaseBackupStatusCancelled;
        private Lookup _databaseBackupStatusSuccessful;
        private Lookup _databaseBackupStatusFailed;
        private Lookup _databaseBackupStatusDisabled;
        private Lookup _databaseBackupStatusPassive;
        private Lookup _databaseBackupStatusDeleted;
        private Lookup _databaseBackupStatusTrashed;
        private Lookup _databaseBackupStatusFirstMissionExpected;
        private Lookup _rowStatusTypeActive;
        private Lookup _databaseServerTypeMsSql;
        private Lookup _databaseServerTypeMySql;
        private Lookup _databaseServerTypeFirebird;
        private Lookup _databaseServerTypeOracle;
        private Lookup _databaseServerTypePostgre;
        private Lookup _databaseServerTypeMsSqlUSN;
        private Lookup _databaseServerTypeMongo;

        /// <summary>
        /// Stores the repository without querying it; no lookup is loaded until a property is read.
        /// </summary>
        public LookupCollection(IDataEntityRepository<Lookup, long> lookupRepository)
        {
            _lookupRepository = lookupRepository;
        }

        /// <summary>
        /// A new array on every read, so a caller may reorder or overwrite it without affecting
        /// other callers, while its elements are the shared cached Lookup objects. Its five
        /// running-stage statuses are also the first five entries of InProgressTaskStatusLookups.
        /// </summary>
        public Lookup[] InProgressTaskStatusActualLookups =>
            new[]
            {
                DatabaseBackupStatusInProgress,
                DatabaseBackupStatusRunning,
                DatabaseBackupStatusLocalBackupCreated,
                DatabaseBackupStatusVersionForLocalBackupCreated,
                DatabaseBackupStatusWaitingForUpload
            };

        /// <summary>
        /// The same five statuses as InProgressTaskStatusActualLookups plus FirstMissionExpected
        /// and RowStatusTypeActive, seven entries in all; a first read on a fresh instance can
        /// issue up to seven repository queries.
        /// </summary>
        public Lookup[] InProgressTaskStatusLookups =>
            new[]
            {
                DatabaseBackupStatusInProgress,
                DatabaseBackupStatusRunning,
                DatabaseBackupStatusLocalBackupCreated,
                DatabaseBackupStatusVersionForLocalBackupCreated,
                DatabaseBackupStatusWaitingForUpload,
                DatabaseBackupStatusFirstMissionExpected,
                RowStatusTypeActive
            };

        /// <summary>
        /// The union of SuccessfulTaskStatusLookups and UnsuccessfulTaskStatusLookups: Successful,
        /// Failed and Cancelled.
        /// </summary>
        public Lookup[] FinishedTaskStatusLookups =>
            new[]
            {
                DatabaseBackupStatusSuccessful,
                DatabaseBackupStatusFailed,
                DatabaseBackupStatusCancelled
            };

        public Lookup[] SuccessfulTaskStatusLookups =>
            new[]
            {
                DatabaseBackupStatusSuccessful
            };

        /// <summary>
        /// Failed and Cancelled; together with SuccessfulTaskStatusLookups these make up
        /// FinishedTaskStatusLookups.
        /// </summary>
        public Lookup[] UnsuccessfulTaskStatusLookups =>
            new[]
            {
                DatabaseBackupStatusFailed,
                DatabaseBackupStatusCancelled
            };

        /// <summary>
        /// Four entries, none of which appears in ActiveTaskStatusLookups.
        /// </summary>
        public Lookup[] InactiveTaskStatusLookups =>
            new[]
            {
                DatabaseBackupStatusDisabled,
                DatabaseBackupStatusPassive,
                DatabaseBackupStatusTrashed,
                DatabaseBackupStatusDeleted
            };

        /// <summary>
        /// Ten entries: DatabaseBackupStatusCreated, the five statuses of
        /// InProgressTaskStatusActualLookups, the three finished statuses and RowStatusTypeActive.
        /// It shares no status with InactiveTaskStatusLookups.
        /// </summary>
        public Lookup[] ActiveTaskStatusLookups =>
            new[]
            {
                DatabaseBackupStatusCreated,
                DatabaseBackupStatusInProgress,
                DatabaseBackupStatusRunning,
                DatabaseBackupStatusLocalBackupCreated,
                DatabaseBackupStatusVersionForLocalBackupCreated,
                DatabaseBackupStatusWaitingForUpload,
                DatabaseBackupStatusCancelled,
                DatabaseBackupStatusSuccessful,
                DatabaseBackupStatusFailed,
                RowStatusTypeActive
            };

        /// <summary>
        /// Pattern shared by every single lookup below: ??= returns the field when it is non-null,
        /// otherwise calls GetLookupAsync, blocks the calling thread on Result and stores what
        /// comes back. A faulted task surfaces from Result as an AggregateException before anything
        /// is stored, so the field stays null and the next read tries again.
        /// </summary>
        public Lookup TaskTypeDatabaseBackupTask => _taskTypeDatabaseBackupTask ??=
            _lookupRepository.GetLookupAsync<TaskType>(
                LookupGroup.TaskType,
                TaskType.DatabaseBackupTask).Result;

        /// <summary>
        /// Loaded only on demand; this status is not part of any of the status arrays above.
        /// </summary>
        public Lookup DatabaseBackupStatusLocalUpdating => _databaseBackupStatusLocalUpdating ??=
            _lookupRepository.GetLookupAsync<DatabaseBackupStatus>(
                LookupGroup.TaskStatus,
                DatabaseBackupStatus.LocalUpdating).Result;

        public Lookup DatabaseBackupStatusCreated => _databaseBackupStatusCreated ??=
            _lookupRepository.GetLookupAsync<DatabaseBackupStatus>(
                LookupGroup.TaskStatus,
                DatabaseBackupStatus.FirstMissionExpected).Result;

        /// <summary>
        /// Listed in both in-progress arrays and in ActiveTaskStatusLookups, so all three arrays
        /// share this one cached instance.
        /// </summary>
        public Lookup DatabaseBackupStatusInProgress => _databaseBackupStatusInProgress ??=
            _lookupRepository.GetLookupAsync<DatabaseBackupStatus>(
                LookupGroup.TaskStatus,
                DatabaseBackupStatus.InProgress).Result;

        public Lookup DatabaseBackupStatusRunning => _databaseBackupStatusRunning ??=
            _lookupRepository.GetLookupAsync<DatabaseBackupStatus>(
                LookupGroup.TaskStatus,
                DatabaseBackupStatus.Running).Result;

        public Lookup DatabaseBackupStatusLocalBackupCreated => _databaseBackupStatusLocalBackupCreated ??=
            _lookupRepository.GetLookupAsync<DatabaseBackupStatus>(
                LookupGroup.TaskStatus,
                DatabaseBackupStatus.LocalBackupCreated).Result;

        public Lookup DatabaseBackupStatusVersionForLocalBackupCreated => _databaseBackupStatusVersionForLocalBackupCreated ??=
            _lookupRepository.GetLookupAsync<DatabaseBackupStatus>(
                LookupGroup.TaskStatus,
                DatabaseBackupStatus.VersionForLocalBackupCreated).Result;

        public Lookup DatabaseBackupStatusWaitingForUpload => _databaseBackupStatusWaitingForUpload ??=
            _lookupRepository.GetLookupAsync<DatabaseBackupStatus>(
                LookupGroup.TaskStatus,
                DatabaseBackupStatus.WaitingForUpload).Result;

        public Lookup DatabaseBackupStatusCancelled => _databaseBackupStatusCancelled ??=
            _lookupRepository.GetLookupAsync<DatabaseBackupStatus>(
                LookupGroup.TaskStatus,
                DatabaseBackupStatus.Cancelled).Result;

        /// <summary>
        /// Listed in FinishedTaskStatusLookups, SuccessfulTaskStatusLookups and
        /// ActiveTaskStatusLookups.
        /// </summary>
        public Lookup DatabaseBackupStatusSuccessful => _databaseBackupStatusSuccessful ??=
            _lookupRepository.GetLookupAsync<DatabaseBackupStatus>(
                LookupGroup.TaskStatus,
                DatabaseBackupStatus.Successful).Result;

        public Lookup DatabaseBackupStatusFailed => _databaseBackupStatusFailed ??=
            _lookupRepository.GetLookupAsync<DatabaseBackupStatus>(
                LookupGroup.TaskStatus,
                DatabaseBackupStatus.Failed).Result;

        public Lookup DatabaseBackupStatusDisabled => _databaseBackupStatusDisabled ??=
            _lookupRepository.GetLookupAsync<DatabaseBackupStatus>(
                LookupGroup.TaskStatus,
                DatabaseBackupStatus.Disabled).Result;

        public Lookup DatabaseBackupStatusPassive => _databaseBackupStatusPassive ??=
            _lookupRepository.GetLookupAsync<DatabaseBackupStatus>(
                LookupGroup.TaskStatus,
                DatabaseBackupStatus.Passive).Result;

        public Lookup DatabaseBackupStatusDeleted => _databaseBackupStatusDeleted ??=
            _lookupRepository.GetLookupAsync<DatabaseBackupStatus>(
                LookupGroup.TaskStatus,
                DatabaseBackupStatus.Deleted).Result;

        public Lookup DatabaseBackupStatusTrashed => _databaseBackupStatusTrashed ??=
            _lookupRepository.GetLookupAsync<DatabaseBackupStatus>(
                LookupGroup.TaskStatus,
                DatabaseBackupStatus.Trashed).Result;

        public Lookup DatabaseBackupStatusFirstMissionExpected => _databaseBackupStatusFirstMissionExpected ??=
            _lookupRepository.GetLookupAsync<DatabaseBackupStatus>(
                LookupGroup.TaskStatus,
                DatabaseBackupStatus.FirstMissionExpected).Result;

        /// <summary>
        /// Loaded from the task-status group using DatabaseBackupStatus.Active, not from a separate
        /// row-status group.
        /// </summary>
        public Lookup RowStatusTypeActive => _rowStatusTypeActive ??=
            _lookupRepository.GetLookupAsync<DatabaseBackupStatus>(
                LookupGroup.TaskStatus,
                DatabaseBackupStatus.Active).Result;

        /// <summary>
        /// Server-type lookups follow the same load-once pattern but query the DatabaseServerType
        /// group with DatabaseServerType values.
        /// </summary>
        public Lookup DatabaseServerTypeMsSql => _databaseServerTypeMsSql ??=
            _lookupRepository.GetLookupAsync<DatabaseServerType>(
                LookupGroup.DatabaseServerType,
                DatabaseServerType.MsSqlServer).Result;

        public Lookup DatabaseServerTypeMySql => _databaseServerTypeMySql ??=
            _lookupRepository.GetLookupAsync<DatabaseServerType>(
                LookupGroup.DatabaseServerType,
                DatabaseServerType.MySqlServer).Result;

        public Lookup DatabaseServerTypeFirebird => _databaseServerTypeFirebird ??=
            _lookupRepository.GetLookupAsync<DatabaseServerType>(
                LookupGroup.DatabaseServerType,
                DatabaseServerType.Firebird).Result;

        public Lookup DatabaseServerTypeOracle => _databaseServerTypeOracle ??=
            _lookupRepository.GetLookupAsync<DatabaseServerType>(
                LookupGroup.DatabaseServerType,
                DatabaseServerType.Oracle).Result;

        public Lookup DatabaseServerTypePostgre => _databaseServerTypePostgre ??=
            _lookupRepository.GetLookupAsync<DatabaseServerType>(
                LookupGroup.DatabaseServerType,
                DatabaseServerType.Postgre).Result;

        public Lookup DatabaseServerTypeMsSqlUSN => _databaseServerTypeMsSqlUSN ??=
            _lookupRepository.GetLookupAsync<DatabaseServerType>(
                LookupGroup.DatabaseServerType,
                DatabaseServerType.MsSqlServerUSN).Result;

        public Lookup DatabaseServerTypeMongo => _databaseServerTypeMongo ??=
            _lookupRepository.GetLookupAsync<DatabaseServerType>(
                LookupGroup.DatabaseServerType,
                DatabaseServerType.Mongo).Result;
    }
}
