/*
 * Entity Framework Core context for the SQLite file quartz.db in the workspace Data folder; it
 * declares no DbSet properties of its own.
 */
using Microsoft.EntityFrameworkCore;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;
using System.IO;

namespace Sytetor.Backup.Desktop.DataAccess.DatabaseContext
{
    public class QuartzDbContext : DbContext
    {
        public QuartzDbContext()
        {
            // The path is set once here and OnConfiguring reads it, so every instance opens this
            // file.
            PhysicalDatabaseFilePath = Path.Join(IRuntimeInfo.WorkspacePathS, "Data", "quartz.db");
        }

        public string PhysicalDatabaseFilePath { get; private set; }

        protected override void OnConfiguring(DbContextOptionsBuilder options)
            => options.UseSqlite($"Data Source={PhysicalDatabaseFilePath}");
    }
}
