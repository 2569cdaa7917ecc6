/*
 * Moves one database backup task forward according to its stored status: a pending task has its
 * databases backed up and then uploaded, and a task in progress resumes uploading. MSSQL
 * connectors write backups into the task's temporary directory, while PostgreSQL connectors return
 * backup items that are saved before upload. Uploading requests presigned links from the API for a
 * page of completed items and sends each local file to its link. Each backup or upload path ends
 * by asking DatabaseBackupTaskStatusService to refresh status, so repeated calls step the task
 * toward Completed.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Audit;
using Sytetor.Backup.Desktop.Interoperability.Base.Configuration;
using Sytetor.Backup.Desktop.Interoperability.Base.Extension;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.DatabaseBackup;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.System;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Component;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Context;


namespace Sytetor.Backup.Desktop.DatabaseBackup.Component
{
    public abstract partial class TaskManagerBase : EntityComponentBase<IDatabaseBackupContext>
    {
        /// <summary>
        /// Returns true only when the task is already Completed. After doing backup or upload work
        /// it returns false, so a caller learns of completion only on a later call. Any other
        /// status does nothing and also returns false.
        /// </summary>
        public async Task<bool> ReportBackupTaskAsync(long databaseBackupTaskId, ActivityCharacteristics updateSource, List<string>? selectedDatabaseNames = null)
        {

            var backupTask = await DatabaseBackupTaskService.GetByIdAsync(databaseBackupTaskId);

            switch (backupTask.Status)
            {
                case DatabaseBackupTaskStatus.Pending:
                    await BackupDatabasesAsync(databaseBackupTask: backupTask, selectedDatabaseNames: selectedDatabaseNames);
                    break;
                case DatabaseBackupTaskStatus.InProgress:
                    await UploadDatabasesAsync(databaseBackupTask: backupTask);
                    break;
                case DatabaseBackupTaskStatus.Completed:
                    return true;
                default:
                    break;
            }

            return false;
        }




        async Task BackupDatabasesAsync(DatabaseBackupTask databaseBackupTask, List<string>? selectedDatabaseNames = null)
        {

            // Connectors are split by database type, and connectors of any other type are skipped
            // here.
            var sqlDatabaseConnectors = DatabaseConnectors.Where(item => item.ConnectionInfo.DatabaseType == DatabaseConnectionType.MSSQLServer);

            var postgreSQLDatabaseConnectors = DatabaseConnectors.Where(item => item.ConnectionInfo.DatabaseType == DatabaseConnectionType.PostgreSQL);


            foreach (var databaseConnector in sqlDatabaseConnectors)
            {
                // MSSQL backups return nothing that is gathered here, so only the PostgreSQL
                // results below feed the step that records and uploads items.
                await databaseConnector.BackupDatabasesAsync
                    (databaseBackupTemporaryDirectoryPath: databaseBackupTask.DatabaseTemporaryDirectoryPath, selectedDatabaseNames: selectedDatabaseNames);
            }


            List<DatabaseBackupItem> databaseBackupItems = new();


            // The incomplete tasks are read once and handed to every PostgreSQL connector.
            var databaseBackupTasks = DatabaseBackupTaskService.GetIncompleteDatabaseBackupTask();


            foreach (var databaseConnector in postgreSQLDatabaseConnectors)
            {
                // The task's temporary directory path is passed as the databaseBackupTask
                // argument. performBackupOnServer is read from each connector's own connection
                // info, so it can differ between connectors.
                var backupItems = await databaseConnector.BackupRemoteDatabasesAsync(databaseBackupTask: databaseBackupTask.DatabaseTemporaryDirectoryPath,
                    selectedDatabaseNames: selectedDatabaseNames, databaseBackupTasks: databaseBackupTasks, performBackupOnServer: databaseConnector.ConnectionInfo.PerformBackupOnServer);


                databaseBackupItems.AddRange(backupItems);
            }



            // With no PostgreSQL items, nothing is stored or uploaded, yet the status is still
            // refreshed below.
            if (databaseBackupItems.Count > 0)
            {
                await DatabaseBackupItemService.CreateAsync(entities: databaseBackupItems);


                await UploadDatabasesAsync(databaseBackupTask: databaseBackupTask);

            }


            // Runs whether or not an upload happened, including after an upload that has already
            // refreshed status itself.
            await DatabaseBackupTaskStatusService.UpdateDatabaseBackupTaskStatus(databaseBackupTask: databaseBackupTask);

        }




        async Task UploadDatabasesAsync(DatabaseBackupTask databaseBackupTask, IDatabaseBackupApiClient? databaseBackupApiClient = null)
        {

            var backupService = Context.ServiceProvider.GetService<Func<IDataEntityRepository<DatabaseBackupItem, long>>>()!()!;

            // A client supplied by the caller takes precedence; otherwise one is resolved from the
            // service provider.
            databaseBackupApiClient ??= Context.ServiceProvider.GetService<IDatabaseBackupApiClient>()!;


            // Only items whose backup has finished are fetched, with a page limit of 2, so a task
            // with more such items needs further calls before all of them are uploaded.
            var results = await DatabaseBackupItemService.GetByDatabaseBackupTaskStatusAsync(status: DatabaseBackupItemStatus.BackupCompleted, pageLimit: 2, databaseBackupTaskId: databaseBackupTask.Id);


            if (results.Any())
            {

                var databaseBackupItems = new List<DatabaseBackupItem>();



                // When the server can't be reached, only the task status is refreshed and the
                // items are left untouched, so a later call can fetch them again.
                if (!await TelemetryApiHelper.CheckServerConnectivityAsync(apiClient: databaseBackupApiClient))
                {
                    await DatabaseBackupTaskStatusService.UpdateDatabaseBackupTaskStatus(databaseBackupTask: databaseBackupTask);
                    return;
                }



                // One request names every item in the page, and the links in the reply are matched
                // back to items by name below.
                var presignedResponse = await databaseBackupApiClient.GeneratePresignedUrl(new PresignedUrlRequest
                {
                    Databases = results.Select(item => item.Name).ToList()
                });


                databaseBackupItems.AddRange(results);


                foreach (var databaseBackupItem in databaseBackupItems)
                {

                    // A link whose name equals this item's name is preferred; otherwise a link whose
                    // name contains it is taken, and the first match wins when several do. No match
                    // leaves response null and the next line throws.
                    var response = presignedResponse.Data!.Databases!.FirstOrDefault(item => string.Equals(item.Name, databaseBackupItem.Name))
                        ?? presignedResponse.Data!.Databases!.Where(item => item.Name.Contains(databaseBackupItem.Name)).FirstOrDefault();


                    await TelemetryApiHelper.UploadToPresignedUrlAsync(presignedUrl: response!.PresignedUrl, localFilePath: databaseBackupItem.DatabaseTemporaryFilePath);
                }



                // Status is refreshed from the first item of the page rather than from the task
                // passed in.
                var result = results.First();

                if (result is not null)
                {
                    await DatabaseBackupTaskStatusService.UpdateDatabaseBackupTaskStatus(databaseBackupTask: result);
                }

                return;
            }

            else
            {
                // No completed items are left for this task, so only its status is refreshed.
                await DatabaseBackupTaskStatusService.UpdateDatabaseBackupTaskStatus(databaseBackupTask: databaseBackupTask);
            }

            return;
        }
    }
}
