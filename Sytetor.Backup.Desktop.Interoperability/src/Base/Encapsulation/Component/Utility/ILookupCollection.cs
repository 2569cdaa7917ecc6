/*
 * Exposes named Lookup instances as read-only properties, so callers can reference specific task
 * types, backup statuses, row statuses and database server types by property instead of searching
 * for them. It also offers arrays of Lookup grouped by task status category, kept in a separate
 * region.
 */
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;

namespace Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component.Utility;

/// <summary>
/// Every member is get-only, so the implementer decides how and when each Lookup is obtained.
/// </summary>
public interface ILookupCollection
{
    #region Entity

    public Lookup TaskTypeDatabaseBackupTask { get; }

    public Lookup DatabaseBackupStatusLocalUpdating { get; }

    public Lookup DatabaseBackupStatusCreated { get; }

    public Lookup DatabaseBackupStatusInProgress { get; }

    public Lookup DatabaseBackupStatusRunning { get; }

    public Lookup DatabaseBackupStatusLocalBackupCreated { get; }

    public Lookup DatabaseBackupStatusVersionForLocalBackupCreated { get; }

    public Lookup DatabaseBackupStatusWaitingForUpload { get; }

    public Lookup DatabaseBackupStatusCancelled { get; }

    public Lookup DatabaseBackupStatusSuccessful { get; }

    public Lookup DatabaseBackupStatusFailed { get; }

    public Lookup DatabaseBackupStatusDisabled { get; }

    public Lookup DatabaseBackupStatusPassive { get; }

    public Lookup DatabaseBackupStatusDeleted { get; }

    public Lookup DatabaseBackupStatusTrashed { get; }
        
    public Lookup DatabaseBackupStatusFirstMissionExpected { get; }
    #endregion
    
    #region Row

    public Lookup RowStatusTypeActive { get; }
    
    #endregion
    
    #region Domain

    public Lookup DatabaseServerTypeMsSql { get; }
    
    public Lookup DatabaseServerTypeMySql { get; }
    
    public Lookup DatabaseServerTypeFirebird { get; }
    
    public Lookup DatabaseServerTypeOracle { get; }

    public Lookup DatabaseServerTypePostgre { get; }

    public Lookup DatabaseServerTypeMongo { get; }
    
    /// <summary>
    /// This is a Lookup of its own, separate from DatabaseServerTypeMsSql, so the two can be told
    /// apart.
    /// </summary>
    public Lookup DatabaseServerTypeMsSqlUSN { get; }
    
    #endregion

    #region Group
    
    /// <summary>
    /// The group properties below return arrays rather than single values. Which Lookup each array
    /// holds is set by the implementer. InProgressTaskStatusActualLookups is a different property
    /// from InProgressTaskStatusLookups.
    /// </summary>
    public Lookup[] InProgressTaskStatusActualLookups { get; }
    
    public Lookup[] InProgressTaskStatusLookups { get; }
    
    public Lookup[] FinishedTaskStatusLookups { get; }
    
    public Lookup[] SuccessfulTaskStatusLookups { get; }
    
    public Lookup[] UnsuccessfulTaskStatusLookups { get; }
    
    public Lookup[] InactiveTaskStatusLookups { get; }
    
    public Lookup[] ActiveTaskStatusLookups { get; }
    
    #endregion
}
