/*
 * Defines the application's EF Core context over a SQLite file in the workspace's Data folder,
 * with one DbSet per stored model. OnModelCreating maps enum properties to integer columns, sets
 * column defaults, a cascade delete and auto-included navigations, and sends the backup task
 * password through encrypting converters. Those converters call EncryptStringData and
 * DecryptStringData. These helpers resolve the application context from the static Autofac
 * container through EnsureTools and need the runtime's encryption key unless plain text is
 * allowed. A static helper reports the property names registered for update ignorance for an
 * entity type.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component.Tools;
using Autofac;
using Microsoft.EntityFrameworkCore;
using Sytetor.Backup.Desktop.Interoperability.Base.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Tools;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.CloudOperations;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.FileSystemEntry;
using System.Collections.Generic;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.ManagedFileSystemEntry;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component.Utility;
using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;

namespace Sytetor.Backup.Desktop.DataAccess.DatabaseContext
{
    public partial class DefaultDbContext : DbContext
    {
        /// <summary>
        /// The path is fixed here, before EF Core calls OnConfiguring on first use, so every
        /// instance opens the same file, e.g. &lt;workspace&gt;/Data/CloudBackup.App.db.
        /// </summary>
        public DefaultDbContext()
            : base()
        {
            PhysicalDatabaseFilePath = System.IO.Path.Join(IRuntimeInfo.WorkspacePathS, "Data", "CloudBackup.App.db");
        }
        /// <summary>
        /// Application context, null until EnsureTools first resolves it; only the encryption
        /// helpers read it.
        /// </summary>
        IContext _applicationContext;

        /// <summary>
        /// Resolves the context at most once per instance and only on demand, so the static Autofac
        /// container must be built before any value is encrypted or decrypted, not before the
        /// context is constructed.
        /// </summary>
        void EnsureTools()
        {
            if (_applicationContext == null)
                _applicationContext = StaticContext.AutofacServiceProvider.Resolve<IContext>();
        }

        public string PhysicalDatabaseFilePath { get; private set; }
        public DbSet<Configuration> Configuration { get; set; }
        public DbSet<File> File { get; set; }
        public DbSet<FileHistory> FileHistory { get; set; }
        public DbSet<Folder> Folder { get; set; }
        public DbSet<Installation> Installation { get; set; }
        public DbSet<Lookup> Lookup { get; set; }
        public DbSet<PartInfo> PartInfo { get; set; }
        public DbSet<TaskSchedule> TaskSchedule { get; set; }
        public DbSet<TaskBase> TaskBase { get; set; }
        public DbSet<TaskParameter> TaskParameter { get; set; }
        public DbSet<UploadTask> UploadTasks { get; set; }
        public DbSet<TempArchive> TempArchive { get; set; }
        public DbSet<DbBackupHistory> DbBackupHistory { get; set; }
        public DbSet<DatabaseBackupTask> DatabaseBackupTask { get; set; }
        public DbSet<DatabaseBackupItem> DatabaseBackupItem { get; set; }

        public DbSet<RestoreTask> RestoreTasks { get; set; }
        public DbSet<RestoreData> RestoreData { get; set; }
        public DbSet<ReinstallTask> ReinstallTasks { get; set; }
        public DbSet<RestoreOrder> RestoreOrder { get; set; }
        public DbSet<RestoreOrderItem> RestoreOrderItem { get; set; }
        public DbSet<FileExceptionHistory> FileExceptionHistory { get; set; }
        public DbSet<KnownUserProfile> KnownUserProfile { get; set; }

        public bool IsBusy { get; internal set; }
        public int AccessCount { get; set; }

        /// <summary>
        /// SQLite is opened on the file chosen in the constructor.
        /// </summary>
        protected override void OnConfiguring(DbContextOptionsBuilder options)
            => options.UseSqlite($"Data Source={PhysicalDatabaseFilePath}");

        /// <summary>
        /// The models' reference-type members and navigations stay optional columns and relations, as the
        /// migrations and the model snapshot record them, whatever nullability the build annotates.
        /// </summary>
        protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
        {
            configurationBuilder.Conventions.Remove(typeof(Microsoft.EntityFrameworkCore.Metadata.Conventions.NonNullableReferencePropertyConvention));
            configurationBuilder.Conventions.Remove(typeof(Microsoft.EntityFrameworkCore.Metadata.Conventions.NonNullableNavigationConvention));
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            base.OnModelCreating(modelBuilder);

            // Enums are stored as their integer values: a member whose underlying value is 2 is
            // written as 2 and read back by casting, so renumbering enum members changes the
            // meaning of rows already stored.
            modelBuilder.Entity<Installation>()
               .Property(e => e.Platform)
               .HasConversion(
                   v => (int)v,
                   v => (Platform)v);

            modelBuilder.Entity<Installation>()
               .Property(e => e.InstallationStatus)
               .HasConversion(
                   v => (int)v,
                   v => (Interoperability.Domains.Application.Model.InstallationStatus)v);

            modelBuilder.Entity<Installation>()
               .Property(e => e.InstallationStatus)
               .HasConversion(
                   v => (int)v,
                   v => (Interoperability.Domains.Application.Model.InstallationStatus)v);

            modelBuilder.Entity<File>()
               .Property(e => e.Type)
               .HasConversion(
                   v => (int)v,
                   v => (FileSystemEntryType)v);

            modelBuilder.Entity<File>()
               .Property(e => e.ManagedType)
               .HasConversion(
                   v => (int)v,
                   v => (ManagedFileSystemEntryType)v);

            modelBuilder.Entity<File>()
               .Property(e => e.MonitoringStatus)
               .HasConversion(
                   v => (int)v,
                   v => (ManagedFileSystemEntryMonitoringStatus)v);

            modelBuilder.Entity<File>()
               .Property(e => e.PersistencyStatus)
               .HasConversion(
                   v => (int)v,
                   v => (ManagedFileSystemEntryPersistencyStatus)v);

            modelBuilder.Entity<File>()
               .Property(e => e.SynchronizationStatus)
               .HasConversion(
                   v => (int)v,
                   v => (ManagedFileSystemEntrySynchronizationStatus)v);

            // Deleting a File also removes the FileExceptionHistory rows that belong to it.
            modelBuilder.Entity<File>()
                .HasMany(f => f.ExceptionHistory)
                .WithOne(h => h.File)
                .OnDelete(DeleteBehavior.Cascade);

            // New files default to Normal when no versioning type is set.
            modelBuilder.Entity<File>()
               .Property(e => e.FileVersioningType)
               .HasDefaultValue(FileVersioningType.Normal);

            // Path, Name and Extension are marked with the HasDefaultUpdateIgnorance extension;
            // the static helper at the end of this class reads names per entity type from
            // RepositoryExtensions.EntityUpdateIgnoranceDictionary.
            modelBuilder.Entity<File>()
               .Property(e => e.Path)
               .HasDefaultUpdateIgnorance();

            modelBuilder.Entity<File>()
               .Property(e => e.Name)
               .HasDefaultUpdateIgnorance();

            modelBuilder.Entity<File>()
               .Property(e => e.Extension)
               .HasDefaultUpdateIgnorance();

            // Folder uses the same integer mappings as File for the same enum types, so both
            // tables store the same codes for each status.
            modelBuilder.Entity<Folder>()
              .Property(e => e.Type)
              .HasConversion(
                  v => (int)v,
                  v => (FileSystemEntryType)v);

            modelBuilder.Entity<Folder>()
              .Property(e => e.ManagedType)
              .HasConversion(
                  v => (int)v,
                  v => (ManagedFileSystemEntryType)v);

            modelBuilder.Entity<Folder>()
                .Property(e => e.MonitoringStatus)
                .HasConversion(
                    v => (int)v,
                    v => (ManagedFileSystemEntryMonitoringStatus)v);

            modelBuilder.Entity<Folder>()
              .Property(e => e.PersistencyStatus)
              .HasConversion(
                  v => (int)v,
                  v => (ManagedFileSystemEntryPersistencyStatus)v);

            modelBuilder.Entity<Folder>()
              .Property(e => e.SynchronizationStatus)
              .HasConversion(
                  v => (int)v,
                  v => (ManagedFileSystemEntrySynchronizationStatus)v);

            // The password is encrypted on write and decrypted on read. Writing without an
            // encryption key throws, while reading without one returns the stored text unchanged.
            // Because EF Core caches the built model per context type, these lambdas keep calling
            // the helpers of the instance that first built the model.
            modelBuilder.Entity<DatabaseBackupTask>()
              .Property(e => e.Password)
              .HasConversion(
                  v => EncryptStringData(v, $"{typeof(DatabaseBackupTask).FullName}.Password", false)!,
                  v => DecryptStringData(v, $"{typeof(DatabaseBackupTask).FullName}.Password", true)!);

            modelBuilder.Entity<UploadTask>()
              .Property(e => e.Status)
              .HasConversion(
                  v => (int)v,
                  v => (FileTransferStatus)v);

            // Upload tasks start as NotTransferring when no status is given.
            modelBuilder.Entity<UploadTask>()
              .Property(e => e.Status)
              .HasDefaultValue(FileTransferStatus.NotTransferring);

            // AutoInclude makes every query of the entity load these navigations without an
            // Include call; IgnoreAutoIncludes on a query turns this off where the extra joins are
            // not wanted.
            modelBuilder.Entity<TaskBase>().Navigation(b => b.TaskSchedule).AutoInclude();
            modelBuilder.Entity<TaskBase>().Navigation(b => b.TaskType).AutoInclude();
            modelBuilder.Entity<TaskBase>().Navigation(b => b.TaskParameters).AutoInclude();

            // Backup tasks, backup items and backup histories each load their parent record and
            // status lookup, so these are available without further queries.
            modelBuilder.Entity<DatabaseBackupTask>().Navigation(b => b.Task).AutoInclude();
            modelBuilder.Entity<DatabaseBackupTask>().Navigation(b => b.StatusType).AutoInclude();
            modelBuilder.Entity<DatabaseBackupTask>().Navigation(b => b.ServerType).AutoInclude();

            modelBuilder.Entity<DatabaseBackupItem>().Navigation(b => b.DatabaseBackupTask).AutoInclude();
            modelBuilder.Entity<DatabaseBackupItem>().Navigation(b => b.BackupFile).AutoInclude();
            modelBuilder.Entity<DatabaseBackupItem>().Navigation(b => b.StatusType).AutoInclude();

            modelBuilder.Entity<DbBackupHistory>().Navigation(b => b.StatusType).AutoInclude();
            modelBuilder.Entity<DbBackupHistory>().Navigation(b => b.DatabaseBackupItem).AutoInclude();

            modelBuilder.Entity<FileExceptionHistory>().Navigation(b => b.File).AutoInclude();

            // Upload tasks load their part records and file; restore tasks load their data, and
            // each data row loads its file.
            modelBuilder.Entity<UploadTask>().Navigation(b => b.PartInfos).AutoInclude();
            modelBuilder.Entity<UploadTask>().Navigation(b => b.File).AutoInclude();

            modelBuilder.Entity<RestoreTask>().Navigation(b => b.Data).AutoInclude();
            modelBuilder.Entity<RestoreData>().Navigation(b => b.File).AutoInclude();

            modelBuilder.Entity<ReinstallTask>().Navigation(b => b.Folder).AutoInclude();

            // With the nullability conventions removed in ConfigureConventions, this explicit call
            // is what makes UserName a required, non-null column.
            modelBuilder.Entity<KnownUserProfile>().Property(t => t.UserName).IsRequired(true);
        }

        /// <summary>
        /// Returns the form of data to store. Without an encryption key it returns data unchanged
        /// only when allowUnencryptedDataStoring is true, and otherwise throws a component
        /// exception naming dataTag. With a key, the encryption manager produces the result, and
        /// null data is passed to it as well.
        /// </summary>
        string? EncryptStringData(string? data, string dataTag, bool allowUnencryptedDataStoring = false)
        {
            // Must run first, because both the key check and the exception go through the
            // application context.
            EnsureTools();

            if (_applicationContext.Runtime.HasEncryptionKey == false)
            {
                if (allowUnencryptedDataStoring == true)
                    return data;
                else
                    throw _applicationContext.Services.RuntimeService.Context.MessageFactory.CreateComponentException(_applicationContext.Services.RuntimeService, $"The requested operation was not performed as the encryption key is not present! Storing of the unencrypted form of '{dataTag}' is disallowed!");
            }

            return StaticContext.EncryptionManager.EncryptData(data);
        }

        /// <summary>
        /// Counterpart of EncryptStringData for values read from the database. Without a key it
        /// returns the stored value as it is when allowUnencryptedDataRestoring is true, and
        /// otherwise throws. With a key it returns the encryption manager's decrypted form.
        /// </summary>
        string? DecryptStringData(string? data, string dataTag, bool allowUnencryptedDataRestoring = false)
        {
            EnsureTools();

            if (_applicationContext.Runtime.HasEncryptionKey == false)
            {
                if (allowUnencryptedDataRestoring == true)
                    return data;
                else
                    throw _applicationContext.Services.RuntimeService.Context.MessageFactory.CreateComponentException(_applicationContext.Services.RuntimeService, $"The requested operation was not performed as the encryption key is not present! Restoring of the encrypted form of '{dataTag}' is disallowed!");
            }

            return StaticContext.EncryptionManager.DecryptData(data);
        }

        /// <summary>
        /// Looks up TItem in RepositoryExtensions.EntityUpdateIgnoranceDictionary. It returns true
        /// with the registered property names when the type has an entry, and false otherwise.
        /// </summary>
        public static bool HasDefaultUpdateIgnorance<TItem>(out IEnumerable<string>? ignoredPropertyNames) where TItem : class
        {
            return RepositoryExtensions.EntityUpdateIgnoranceDictionary.TryGetValue(typeof(TItem), out ignoredPropertyNames);
        }
    }
}
