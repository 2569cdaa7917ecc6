/*
 * Brings the installed state up to date. If no installation record matches the stored ID, the
 * stored minor version is behind the module's, or the stored database script differs, it takes a
 * manual backup, runs the module's database script over SQLite, then runs a full backup and a
 * folder backup for each result. Otherwise it only takes a manual backup. After a successful run,
 * the shared context stores a new installation ID with the current version and script.
 */
using Autofac;
using Microsoft.Data.Sqlite;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Installation.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Installation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Service;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using System;
using System.Threading.Tasks;

namespace Sytetor.Backup.Desktop.InstallationManager.Service
{
    public partial class InstallationService : ServiceBase<IInstallationContext>,
                                      IInstallationService
    {
        public async Task<bool> RunFirstInstallationAsync()
        {
            try
            {
                var installation = _context.Get(_context.LatestInstalationID);

                // Any one of the three conditions is enough to take the upgrade path; for example,
                // a stored minor version of 3 against a module version of 4 upgrades even when the
                // script text matches.
                if (installation == null
                || _context.LatestInstalationMinorVersion < _moduleAttribute.MinorVersion
                || _context.LatestDatabaseScript != _moduleAttribute.DatabaseScript)
                {
                    var manualBackupResponse = await _serviceManager
                        .GetService<IBackupService>()
                        .CreateBackupManuallyAsync();
                    manualBackupResponse.ThrowIfFailed("Couldn't create the manual backup!");

                    // Upgrade database
                    await using var databaseConnection = new SqliteConnection(_moduleAttribute.ConnectionString);
                    // The manual backup above runs, and must succeed, before the script, so the data
                    // is saved before the database changes; if either fails, the catch returns false.
                    await databaseConnection.OpenAsync();
                    await new SqliteCommand(_moduleAttribute.DatabaseScript, databaseConnection)
                                .ExecuteNonQueryAsync();
                    await databaseConnection.CloseAsync();

                    var fullBackupResponse = await _serviceManager.GetService<IBackupService>().FullBackupAsync();

                    // Each result ID from the full backup is handed to a folder backup, one after
                    // another.
                    foreach (var backupResult in fullBackupResponse.Result)
                    {
                        await _serviceManager
                            .GetService<IBackupService>()
                            .FolderBackupAsync(backupResult.ID);
                    }
                }

                else
                {
                    var response = await _serviceManager
                        .GetService<IBackupService>()
                        .CreateBackupManuallyAsync();
                    response.ThrowIfFailed("Couldn't create the manual backup!");
                }

                // The context changes only after every step above completes without throwing, so a
                // failure keeps the old ID, version and script, and the next run takes the same
                // path again.
                _context.LatestInstalationID = Guid.NewGuid();
                _context.LatestInstalationMinorVersion = _moduleAttribute.MinorVersion;
                _context.LatestDatabaseScript = _moduleAttribute.DatabaseScript;

                return true;
            }
            catch (Exception exception)
            {
                // The exception is passed to Exception, and the method then falls through to
                // return false instead of rethrowing.
                Exception(exception);
            }

            return false;
        }
    }
}
