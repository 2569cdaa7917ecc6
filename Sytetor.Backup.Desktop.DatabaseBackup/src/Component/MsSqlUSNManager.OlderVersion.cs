/*
 * Registers SQL Server databases for a USN-based backup instead of running a native backup.
 * BackupDbAsync works out a reference file path for the item, reuses the file record with that
 * path or creates a new one, and saves the item. Databases are found on the local system through
 * StaticFunctions.GetSQLsInSystem. They are reported as instance name, separator and database
 * name, with master, model and msdb excluded.
 */
using Autofac;
using AutoMapper;
using Microsoft.Data.SqlClient;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;
using Sytetor.Backup.Desktop.Interoperability.Base.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Tools;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.USNBackup;
using USN_Win32_CLR;
using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using System.Linq.Expressions;

namespace Sytetor.Backup.Desktop.DatabaseBackup.Component
{
    public class MsSqlUSNManager : DbManagerBase, IMsSqlUsnManager
    {
        private readonly IDataEntityRepository<File, long> _fileRepository;
        private readonly IDataEntityRepository<DatabaseBackupItem, long> _taskDbRepo;
        /// <summary>
        /// Contains on this array uses default string equality, so the exclusion is case sensitive.
        /// </summary>
        private static readonly string[] ExcludedDatabaseNames = new[] { "master", "model", "msdb" };
        public MsSqlUSNManager(ILifetimeScope lifetimeScope, IDataEntityRepository<DatabaseBackupItem, long> taskDbRepo, IDataEntityRepository<Interoperability.Domains.DataAccess.Model.File, long> fileRepository) : base(lifetimeScope, taskDbRepo, fileRepository)
        {
            _fileRepository = fileRepository;
            _taskDbRepo = taskDbRepo;
        }



        public override async Task<DatabaseBackupItem> BackupDbAsync(DatabaseConnectionInfo info, DatabaseBackupItem db, CancellationToken ct = default)
        {

            db = await CheckBackupFileAsync(db, Utility.BinaryExtension.TrimStart('.'));

            // The folder is the task's temp directory if set, else the client SQL backup path
            // unless ToNullIfEmpty gives null, else the workspace path. The name drops ':', turns
            // directory separators and dots into '_', and appends the item id. With '\' as
            // separator, DbName "SRV\INST" and Id 7 give "SRV_INST_7" plus the binary extension.
            var refFile = Path.Join(db.DatabaseBackupTask.BackupTempDirectory ?? Context.Configuration.ClientPolicy.SqlBackupDirectoryPath.ToNullIfEmpty() ?? Context.Configuration.GlobalPolicy.WorkspacePath, $"{db.DbName.Replace(":", "").Replace(Path.DirectorySeparatorChar, '_').Replace(".", "_")}_{db.Id}.{Utility.BinaryExtension.TrimStart('.')}");

            // Looking the path up first keeps one file record per reference path across repeated
            // runs.
            db.BackupFile = await _fileRepository.FirstOrDefaultAsync(item => item.Path == refFile) ??
                            Context.ObjectFactory.CreateBackupFileAsync(refFile);

            // Versioning is switched off for this file before the item is saved, and the saved
            // item is returned.
            db.BackupFile.FileVersioningType = FileVersioningType.Never;
            db = await _taskDbRepo.UpdateAsync(db);
            return db;
        }



        public override Task<bool> CheckConnectionAsync(string serverAddress, string userName, string password, string dbPath = null)
        {
            try
            {
                var sqlConnection = new ServerConnection(new SqlConnectionInfo(serverAddress, userName, password));
                sqlConnection.Connect();
                sqlConnection.Disconnect();
                return Task.FromResult(true);
            }
            catch (Exception)
            {

                return Task.FromResult(false);
            }
        }

        public override Task<IEnumerable<string>> GetDbListAsync(DatabaseConnectionInfo info)
        {
            // Each entry is the instance name, then Utility.ServerDatabaseSeparator, then the
            // database name, taken from the filtered system list.
            return Task.FromResult(GetAllDatabasesInSystem()
                .Select(item => item.InstanceName + Utility.ServerDatabaseSeparator + item.DatabaseName).ToList().AsEnumerable());
        }


        void CheckDbExist(string serverAddress, string dbName)
        {
            // Instance and database names are trimmed and compared ignoring case. If no pair
            // matches, a component exception naming both is thrown.
            if (!StaticFunctions.GetSQLsInSystem()
                    .Exists(op => op.InstanceName.Trim().Equals(serverAddress.Trim(),
                                      StringComparison.OrdinalIgnoreCase)
                                  && op.DatabaseName.Trim().Equals(dbName.Trim(),
                                      StringComparison.OrdinalIgnoreCase)))
            {
                throw Context.MessageFactory.CreateComponentException(this,
                    $"Name of db : {dbName} is not found in server :{serverAddress} ");
            }
        }


        public IEnumerable<SQLInformation> GetAllDatabasesInSystem() => StaticFunctions.GetSQLsInSystem().Where(item => !ExcludedDatabaseNames.Contains(item.DatabaseName)).ToList();


        void DeleteFile(File file)
        {
            // A file is deleted only when its path exists, so a missing file causes no error.
            if (System.IO.File.Exists(file.Path))
            {
                System.IO.File.Delete(file.Path);
            }
        }
    }
}
