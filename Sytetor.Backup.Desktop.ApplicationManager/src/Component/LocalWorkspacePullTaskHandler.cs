/*
 * Handles the management task that pulls the local workspace to the cloud: it stops the running
 * application, reports the start of handling, locks the database files and commits journal
 * changes, then zips the log and database files and uploads the archive under a generated name.
 * Each remote or runtime step goes through TryAsync with three retries five seconds apart, and its
 * result is checked against true so that a failed step throws into the shared catch. Whatever
 * happens in that try, the temporary archive is deleted and the application is started again
 * before the handled flag is returned.
 */
using System.IO.Compression;
using System.Text.RegularExpressions;
using Autofac;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Component.Management;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.RemoteManagement;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Extensions;

namespace Sytetor.Backup.Desktop.ApplicationManager.Component;

public class LocalWorkspacePullTaskHandler : ManagementTaskHandlerBase<IFolderBackupContext>
{
    private readonly IManagementTaskApiClient _managementTaskApiClient;
    private readonly IOrganizationApiClient _organizationApiClient;
    private readonly DbContext _defaultDbContext;
    private readonly IRuntimeService _runtimeService;
    private readonly IDataAccessService _dataAccessService;
    private readonly IFileSystemDiscoveryService _fileSystemDiscoveryService;
    /// <summary>
    /// Fixed temporary archive path, shared by the upload step and the cleanup in the finally
    /// block.
    /// </summary>
    private readonly string _zipFilePath = Path.Join(IRuntimeInfo.TempFolderPathS, "data.zip");
    /// <summary>
    /// Log files are searched directly in the workspace root, not in a subfolder.
    /// </summary>
    private readonly string _logsDirectoryPath = Path.Join(IRuntimeInfo.WorkspacePathS);
    private readonly string _dataDirectoryPath = Path.Join(IRuntimeInfo.WorkspacePathS, "Data");

    public LocalWorkspacePullTaskHandler(ILifetimeScope lifetimeScope,
        IManagementTaskApiClient managementTaskApiClient,
        IOrganizationApiClient organizationApiClient,
        DbContext defaultDbContext,
        IRuntimeService runtimeService,
        IDataAccessService dataAccessService,
        IFileSystemDiscoveryService fileSystemDiscoveryService) : base(lifetimeScope)
    {
        _managementTaskApiClient = managementTaskApiClient;
        _organizationApiClient = organizationApiClient;
        _defaultDbContext = defaultDbContext;
        _runtimeService = runtimeService;
        _fileSystemDiscoveryService = fileSystemDiscoveryService;
        _dataAccessService = dataAccessService;
        Name = "Local Workspace Pull Tasks Handler";
    }

    public override bool CanHandle(ManagementTaskSubject managementTaskSubject,
        ManagementTaskAction managementTaskAction)
    {
        // Only the Application subject paired with the LocalWorkspacePull action is accepted.
        return managementTaskSubject == ManagementTaskSubject.Application &&
               managementTaskAction == ManagementTaskAction.LocalWorkspacePull;
    }

    protected override async Task<bool> HandleInternalAsync(ManagementTaskRequest request,
        CancellationToken cancellationToken)
    {
        // UploadResultsAsync reads the request id from CurrentTask, so it must be set before the
        // upload runs; a request that is not a ManagementTask leaves it null.
        CurrentTask = request as ManagementTask;

        var databasePath = (string)((dynamic)_defaultDbContext).PhysicalDatabaseFilePath.ToString();
        var handled = true;
        
        try
        {
            LogTaskActivity(LogLevel.Debug, $"Execution started");

            // Stopping running application
            Func<Task<bool>> StopApplicationFunction = async () =>
            {
                var applicationStopRequest =
                    _runtimeService.Context.MessageFactory.CreateServiceRequest(this, new ApplicationStopRequest(
                        ApplicationStatus.StoppedDueServiceMaintenance));
                var applicationStopResponse = await _runtimeService.StopApplicationAsync(applicationStopRequest);
                // Success needs both a successful response and a true payload.
                return applicationStopResponse.IsSuccessful && applicationStopResponse.Data;
            };

            LogTaskActivity(LogLevel.Debug, $"Stopping application to perform a management task");

            (await StopApplicationFunction.TryAsync(options =>
            {
                options.RetryCount = 3;
                options.RetryInterval = TimeSpan.FromSeconds(5);
            })).ThrowIfNot(true, "Unable to stop application!");


            Func<Task<bool>> ReportHandlingStartedToCloud = async () =>
                await _managementTaskApiClient.ReportLocalWorkspacePullTaskHandlingAsync(
                    (request as ManagementTask)!.RequestId);

            LogTaskActivity(LogLevel.Debug, $"Reporting the task start to the cloud");

            (await ReportHandlingStartedToCloud.TryAsync(options =>
            {
                options.RetryCount = 3;
                options.RetryInterval = TimeSpan.FromSeconds(5);
                options.ExceptionHandler = (exception, tryNumber) =>
                    LogTaskActivity(exception, "Reporting the task start to the cloud failed!");
            })).ThrowIfNot(true, "Unable to report the start of the maintenance task to the cloud!");


            // Locking and committing the journal happen only after the stop and the cloud report
            // have succeeded, and before any file is copied into the archive.
            await _dataAccessService.LockDatabaseFilesAsync(Context.MessageFactory.CreateServiceRequest(this));
            await _dataAccessService.CommitJournalChangesAsync(Context.MessageFactory.CreateServiceRequest(this));

            LogTaskActivity(LogLevel.Debug, $"Performing archive and upload of the local data");

            (await ((Func<Task<bool>>)UploadResultsAsync).TryAsync(options =>
            {
                options.RetryCount = 3;
                options.RetryInterval = TimeSpan.FromSeconds(5);
                options.ExceptionHandler = (exception, tryNumber) =>
                    LogTaskActivity(exception, "Local data archiving and upload failed!");
            })).ThrowIfNot(true, "Unable to create or upload local data archive!");
        }
        catch (Exception exception)
        {
            LogTaskActivity(exception, $"Maintenance task execution failed!");
            handled = false;
        }
        finally
        {
            //Cleanup
            if (File.Exists(_zipFilePath))
                File.Delete(_zipFilePath);
        }

        // The restart sits outside the try, so it also runs after a failed stop or upload; if it
        // still fails after its retries, the exception leaves this method.
        LogTaskActivity(LogLevel.Debug, $"Starting application after maintenance task execution");

        (await new Func<Task<bool>>(async () =>
        {
            var applicationStartRequest =
                _runtimeService.Context.MessageFactory.CreateServiceRequest(this, new ApplicationStatus?(ApplicationStatus.Initialized));
            var applicationStartResponse =
                await _runtimeService.StartApplicationAsync(applicationStartRequest);
            return applicationStartResponse.IsSuccessful && applicationStartResponse.Data;
        }).TryAsync(options =>
        {
            options.RetryCount = 3;
            options.RetryInterval = TimeSpan.FromSeconds(5);
        })).ThrowIfNot(true, "Unable to start application!");

        LogTaskActivity(LogLevel.Debug, $"Completed");

        return handled;
    }

    private async Task<bool> UploadResultsAsync()
    {
        // File.OpenWrite opens an existing file without truncating it, so a leftover archive is
        // removed first to keep stale bytes out of the new one.
        if (File.Exists(_zipFilePath)) File.Delete(_zipFilePath);

        // Keeps workspace files whose path matches the log pattern, for example "log.txt" or
        // "log_12.txt"; subfolders are not searched.
        var logFiles = Directory.EnumerateFiles(_logsDirectoryPath, "*.*", new EnumerationOptions
            {
                IgnoreInaccessible = false, RecurseSubdirectories = false, ReturnSpecialDirectories = false,
                AttributesToSkip = FileAttributes.Device | FileAttributes.ReparsePoint | FileAttributes.Encrypted
            })
            .Where(item => Regex.IsMatch(item, @"log[_]*\d*.txt")).Select(logFilePath => new FileInfo(logFilePath));

        // Keeps data files ending in .db, .db-shm or .db-wal, such as "main.db" and "main.db-wal";
        // the pattern is anchored to the end of the path.
        var databaseFiles = Directory.GetFiles(_dataDirectoryPath, "*.*", new EnumerationOptions
            {
                IgnoreInaccessible = false, RecurseSubdirectories = false, ReturnSpecialDirectories = false,
                AttributesToSkip = FileAttributes.Device | FileAttributes.ReparsePoint | FileAttributes.Encrypted
            })
            .Where(item => Regex.IsMatch(item, @"([A-Za-z0-9_-]+)\.(db|db-shm|db-wal)$"))
            .Select(logFilePath => new FileInfo(logFilePath));

        var filesToArchive = logFiles.Union(databaseFiles).ToList();

        // These two extra logs are added only when they exist, so a missing one does not fail the
        // archive.
        foreach (var additionalFilePath in new[]
                 {
                     Path.Join(Context.Runtime.WorkspacePath, "usn_bg_nar_log_file.txt"),
                     Path.Join(Context.Runtime.WorkspacePath, "extension_searcher_bg_nar_log_file.txt")
                 })
            if (File.Exists(additionalFilePath))
                filesToArchive.Add(new FileInfo(additionalFilePath));

        LogTaskActivity(LogLevel.Debug,
            "Creating a compressed archive of local data: \n\t{FilesToArchive}",
            string.Join("\n\t", filesToArchive.Select(fileToArchive => fileToArchive.FullName)));

        await using var zipFileStream = File.OpenWrite(_zipFilePath);

        // Disposing the ZipArchive at the end of this block writes the zip directory and closes
        // the underlying file stream, which lets the archive be reopened for reading below.
        using (var zipFileArchive = new ZipArchive(zipFileStream, ZipArchiveMode.Create))
        {
            foreach (var fileToArchive in filesToArchive)
            {
                // Sharing ReadWrite allows copying files that another process still holds open for
                // writing.
                using var sourceFileStream = File.Open(fileToArchive.FullName, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite);
                // Entries take only the file name, so the archive is flat regardless of the source
                // folder.
                using var zipEntryFileStream = zipFileArchive
                    .CreateEntry(fileToArchive.Name, CompressionLevel.Optimal).Open();

                await sourceFileStream.CopyToAsync(zipEntryFileStream);
                await zipEntryFileStream.FlushAsync();
            }
        }


        var currentUser = await _organizationApiClient.GetCurrentUserAsync();
        // The archive name joins the account user with "@" replaced by "-", the installation cloud
        // id, the first organization id or "UNKNOWN" when there is none, and an 8-character
        // locally unique id taken from the current time at ten-microsecond sensitivity.
        var uniqueLogFileName =
            $"{Context.Runtime.CurrentAccountUser.Replace("@", "-")}_{Context.Runtime.ActiveInstallation.CloudId}_{currentUser.Organizations.FirstOrDefault()?.Id.ToString() ?? "UNKNOWN"}_{StringExtensions.GenerateLocallyUniqueId(StringExtensions.LocallyUniqueIdGenerationEpoch, IdUniquenessSensitivity.VeryHigh, DateTime.Now, 8)}.zip";


        LogTaskActivity(LogLevel.Debug, "Initiating local data upload. File name: {uniqueLogFileName}",
            uniqueLogFileName);

        // The archive is read back from the start and sent with the task request id and the
        // generated name; the upload's boolean result becomes the result of this attempt.
        await using var taskResultFileReadStream = File.OpenRead(_zipFilePath);
        return await _managementTaskApiClient.UploadLogpullTaskResultsAsync(CurrentTask!.RequestId,
            taskResultFileReadStream, uniqueLogFileName);
    }
}
