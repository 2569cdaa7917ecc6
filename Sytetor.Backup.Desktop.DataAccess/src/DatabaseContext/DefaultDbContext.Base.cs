/*
 * Adds one-time setup to the EF Core context: the first InitializeIfNeeded call sets query
 * tracking and automatic change detection from one flag, and IsInitialized makes every later call
 * return without changing them.
 */
using Microsoft.EntityFrameworkCore;

namespace Sytetor.Backup.Desktop.DataAccess.DatabaseContext
{
    public partial class DefaultDbContext : DbContext
    {
        public long Id { get; set; }
        public bool IsInitialized { get; protected set; }

        public void InitializeIfNeeded(bool changeTrackingEnabled)
        {
            if (IsInitialized == true)
                return;

            this.ChangeTracker.QueryTrackingBehavior = changeTrackingEnabled == true ? QueryTrackingBehavior.TrackAll : QueryTrackingBehavior.NoTracking;
            this.ChangeTracker.AutoDetectChangesEnabled = changeTrackingEnabled;
            IsInitialized = true;
        }
    }
}
