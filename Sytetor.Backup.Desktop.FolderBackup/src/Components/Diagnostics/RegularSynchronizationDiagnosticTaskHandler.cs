/*
 * Runs a diagnostic check of regular folder synchronization. It appends a timestamp line to a file
 * under the runtime diagnostics folder and registers that folder as a monitored root folder if it
 * is not one already. It then starts a custom synchronization of just that folder and waits for
 * the folder's sync to clear. The finally block removes the monitored folder whether or not these
 * steps succeed. The handler's result comes from the file repository: the diagnostic file's record
 * must show a SynchedAt within the last ten minutes.
 */
using System.Globalization;
using System.Linq.Expressions;
using Autofac;

using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Service;

using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Component.Management;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Model;

using Sytetor.Backup.Desktop.Interoperability.Base.Repository;

using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.RemoteManagement;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Model;

using Sytetor.Backup.Desktop.Interoperability.Extensions;
using Domains = Sytetor.Backup.Desktop.Interoperability.Domains;
using Sytetor.Backup.Desktop.Interoperability.Base.Audit;

namespace Sytetor.Backup.Desktop.FolderBackup.Components.Diagnostics
{
    public class RegularSynchronizationDiagnosticTaskHandler :
        ManagementTaskHandlerBase<IFolderBackupContext>
    {
        /// <summary>
        /// Used both to manage the temporary monitored folder and to trigger and observe its
        /// synchronization.
        /// </summary>
        private readonly IFolderBackupService _folderBackupService;
        /// <summary>
        /// Read only at the end, to check whether the synchronization recorded the diagnostic file.
        /// </summary>
        private readonly IDataEntityRepository<Domains.DataAccess.Model.File, long> _fileRepository;

        public RegularSynchronizationDiagnosticTaskHandler(
            ILifetimeScope lifetimeScope, 
            IFolderBackupService folderBackupService, 
            IDataEntityRepository<Domains.DataAccess.Model.File, long> fileRepository
        ) :
            base(lifetimeScope)
        {
            _folderBackupService = folderBackupService;
            _fileRepository = fileRepository;
            Name = "Regular Synchronization Diagnostics Tasks Handler";
        }

        /// <summary>
        /// Both the subject and the action must match, so other actions on the same subject go to
        /// other handlers.
        /// </summary>
        public override bool CanHandle(ManagementTaskSubject managementTaskSubject, ManagementTaskAction managementTaskAction)
        {
            return managementTaskSubject == ManagementTaskSubject.FolderBackupRegularSynchronization &&
                   managementTaskAction == ManagementTaskAction.Diagnose;
        }

        protected override async Task<bool> HandleInternalAsync(ManagementTaskRequest request, CancellationToken cancellationToken)
        {
            // The folder path is also the key for finding the root folder, by exact string
            // equality, in each lookup below.
            var synchronizationDiagnosticsFolderPath = Path.Join(Context.Runtime.DiagnosticsFolderPath, "Synchronization");
            var synchronizationDiagnosticsFilePath = Path.Join(synchronizationDiagnosticsFolderPath, "File.txt");

            var getRootFoldersRequest = _folderBackupService.Context.MessageFactory.CreateServiceRequest(
                this, 
                _folderBackupService.Context.MessageFactory.CreateRootFoldersQuery(
                    AssetOriginFilter.LocalUser
                )
            );

            var rootFolders = await _folderBackupService.GetRootFoldersAsync(
                getRootFoldersRequest
            );

            // Null when the diagnostics folder is not currently monitored, which decides whether
            // it must be added below.
            var synchronizationDiagnosticsFolder = rootFolders.Data.FirstOrDefault(
                rootFolder => rootFolder.Path == synchronizationDiagnosticsFolderPath
            );

            try
            {
                if (!Directory.Exists(synchronizationDiagnosticsFolderPath))
                {
                    Directory.CreateDirectory(synchronizationDiagnosticsFolderPath);
                }

                // Each run appends one line, so the file is deleted once it exceeds 504 bytes and
                // then starts again with a single line.
                if (File.Exists(synchronizationDiagnosticsFilePath) &&
                    new FileInfo(synchronizationDiagnosticsFilePath).Length > 504
                )
                {
                    File.Delete(synchronizationDiagnosticsFilePath);
                }

                // The same string is compared against the file's last line later, to confirm that
                // the append actually landed.
                string updatedFileContent = DateTime.Now.ToString(CultureInfo.InvariantCulture);

                await File.AppendAllLinesAsync(
                    synchronizationDiagnosticsFilePath, 
                    new [] {updatedFileContent}
                );

                // The folder is added with a manual start type, and the synchronization is started
                // explicitly further down.
                if (synchronizationDiagnosticsFolder == null)
                {
                    var addFolderRequest = _folderBackupService.Context.ObjectFactory.CreateAddFolderRequest(
                        synchronizationDiagnosticsFolderPath, 
                        folderName: null, origin: AssetOrigin.LocalUser, isKnownFolder: false,
                        knownFolderPath: null, isPolicyFolder: false, synchronizationStartType: ActivityFireType.Manual
                    );

                    var addFolderResponse = await _folderBackupService.AddAsync(
                        _folderBackupService.Context.MessageFactory.CreateServiceRequest(this, addFolderRequest)
                    );

                    addFolderResponse.ThrowIfFailedOrNull("Unable to monitor the diagnostic folder!");

                    // The add response does not supply the folder, so the root-folder list is
                    // queried again to get its Id.
                    rootFolders = await _folderBackupService.GetRootFoldersAsync(
                        getRootFoldersRequest
                    );

                    synchronizationDiagnosticsFolder = rootFolders.Data?.FirstOrDefault(
                        rootFolder => rootFolder.Path == synchronizationDiagnosticsFolderPath
                    );
                }

                synchronizationDiagnosticsFolder.ThrowIfNull("Unable to create diagnostics folder!");

                // The file cannot be empty here because a line was just appended, so Last() has a
                // line to return.
                if (File.ReadLines(synchronizationDiagnosticsFilePath).Last() != updatedFileContent)
                {
                    throw new Exception("Failed to modify the diagnostic file content!");
                }

                // Targets only the diagnostic folder by its Id and tags the run with the
                // ServiceDiagnostics reason.
                var synchronizationRequest =
                    new SynchronizationRequest()
                    {
                        MonitoredFolderId = synchronizationDiagnosticsFolder?.Id,
                        CancelCurrentSync = true,
                        Reason = SyncReason.ServiceDiagnostics
                    };

                var synchronizationResponse = await _folderBackupService.StartCustomSynchronizationAsync(
                    _folderBackupService.Context.MessageFactory.CreateServiceRequest(
                        this, synchronizationRequest
                    )
                );

                // The response must both succeed and carry true, otherwise this throws with the
                // folder path.
                synchronizationResponse.ThrowIfFailedOrNot(
                    true,
                    $"Unable to start a folder diagnostics synchronization for path: {synchronizationDiagnosticsFolder?.Path}"
                );

                // Polls the folder's SyncReason every 10 seconds, for at most 10 minutes, until it
                // returns to null, which is treated as the sync having finished.
                synchronizationDiagnosticsFolder.Watch(subject => subject.SyncReason).WaitFor(
                    default(SyncReason?), options =>
                    {
                        options.CheckInterval = TimeSpan.FromSeconds(10);
                        options.Timeout = TimeSpan.FromMinutes(10);
                    }
                );
            }
            finally
            {
                // If an exception was thrown after the folder was added but before the re-query,
                // the variable is still null, so the list is fetched again to find the folder for
                // removal.
                if (synchronizationDiagnosticsFolder == null)
                {
                    rootFolders = await _folderBackupService.GetRootFoldersAsync(
                        getRootFoldersRequest
                    );

                    synchronizationDiagnosticsFolder = rootFolders.Data.FirstOrDefault(
                        rootFolder => rootFolder.Path == synchronizationDiagnosticsFolderPath
                    );
                }

                if (synchronizationDiagnosticsFolder != null)
                {
                    var removeFolderRequest = _folderBackupService.Context.ObjectFactory.CreateRemoveFolderRequest(
                        synchronizationDiagnosticsFolder.Id, false, true
                    );

                    await _folderBackupService.RemoveAsync(
                        _folderBackupService.Context.MessageFactory.CreateServiceRequest(this, removeFolderRequest)
                    );
                }
            }

            // A missing record yields null, and the lifted comparison then gives false. For
            // example, at 12:00 a SynchedAt of 11:55 passes because it is at or after 11:50, while
            // 11:49 fails.
            return (await _fileRepository.FirstOrDefaultAsync(file =>
                 file.Path == synchronizationDiagnosticsFilePath
            ))?.SynchedAt >= DateTime.Now - TimeSpan.FromMinutes(10);
        }
    }
}
