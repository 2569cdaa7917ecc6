/*
 * Runs a remote performance-profiling management task for the application. It accepts only that
 * subject and action pair, unpacks the external profiler tool next to the executing assembly if it
 * is missing, reports the task start to the cloud, and then starts a profiling session in the
 * background. Each output file the profiler produces comes back through a callback, is zipped
 * under a name built from the account, installation, organization, a short id and a running
 * counter, and is uploaded against the current request. CurrentTask, the cancellation source and
 * the naming counter are instance state shared by these steps, so HandleInternalAsync must run
 * before any upload.
 */
using System.IO.Compression;
using System.Reflection;
using Autofac;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Component.Management;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.RemoteManagement;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using Sytetor.Backup.Desktop.Interoperability.Utility;
using TaskExtensions = Sytetor.Backup.Desktop.Interoperability.Extensions.TaskExtensions;

namespace Sytetor.Backup.Desktop.ApplicationManager.Component;

public class PerformanceProfilingTaskHandler : ManagementTaskHandlerBase<IFolderBackupContext>
{
    private static readonly string    _profilingOutputDirectoryPath  = IRuntimeInfo.TempFolderPathS;
    /// <summary>
    /// Resolves to &lt;assembly folder&gt;/ExternalLibraries/Profiling, so the tool location
    /// follows wherever the executing assembly is loaded from.
    /// </summary>
    private static readonly string    _profilingToolsDirectoryPath   = Path.Join(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "ExternalLibraries", "Profiling");
    private static readonly string    _primaryProfilerArchivePath    = Path.Join(_profilingToolsDirectoryPath, "SuperluminalCMD.zip");
    /// <summary>
    /// The archive at the path above is extracted into this folder, and the executable below is
    /// looked for inside it.
    /// </summary>
    private static readonly string    _primaryProfilerDirectoryPath  = Path.Join(_profilingToolsDirectoryPath, "SuperluminalCMD");
    private static readonly string    _primaryProfilerToolPath       = Path.Join(_primaryProfilerDirectoryPath, "SuperluminalCmd.exe");
    private static readonly TimeSpan  _profilingSessionDuration      = TimeSpan.FromHours(6d);

    /// <summary>
    /// Recreated on each session start, so it only ever refers to the latest session.
    /// </summary>
    private CancellationTokenSource?              _profilingCancellation;
    /// <summary>
    /// Generated on the first upload and then reused, so every output file from this instance
    /// shares the same short id.
    /// </summary>
    private string?                               _perTaskShortUniqueId;
    /// <summary>
    /// Incremented before use, so the first uploaded file gets the number 1.
    /// </summary>
    private int                                   _perTaskLastOutputNumber;
    private readonly IManagementTaskApiClient     _managementTaskApiClient;
    private readonly IOrganizationApiClient       _organizationApiClient;
    private readonly DbContext                    _defaultDbContext;
    private readonly IRuntimeService              _runtimeService;
    private readonly IDataAccessService           _dataAccessService;
    private readonly IFileSystemDiscoveryService  _fileSystemDiscoveryService;

    public PerformanceProfilingTaskHandler(ILifetimeScope lifetimeScope, IManagementTaskApiClient managementTaskApiClient, IOrganizationApiClient organizationApiClient, DbContext defaultDbContext, IRuntimeService runtimeService, IDataAccessService dataAccessService, IFileSystemDiscoveryService fileSystemDiscoveryService) : base(lifetimeScope)
    {
        _managementTaskApiClient     = managementTaskApiClient;
        _organizationApiClient       = organizationApiClient;
        _defaultDbContext            = defaultDbContext;
        _runtimeService              = runtimeService;
        _fileSystemDiscoveryService  = fileSystemDiscoveryService;
        _dataAccessService           = dataAccessService;

        Name = "Performance Profiling Tasks Handler";
    }

    /// <summary>
    /// Determines wheter this handler can handle a task with specified <paramref name="managementTaskSubject"/> and <paramref name="managementTaskAction"/>.
    /// </summary>
    /// <param name="managementTaskSubject">
    /// Subject that management task is concerned with.
    /// </param>
    /// <param name="managementTaskAction">
    /// Target action that the management task should apply to.
    /// </param>
    /// <returns>
    /// A boolean value that identifies if method could determine whether the task could be handled by this handler or not.
    /// </returns>
    public override bool CanHandle(ManagementTaskSubject managementTaskSubject, ManagementTaskAction managementTaskAction)
    {
        // Only a PerformanceProfiling action on the Application subject is accepted.
        return managementTaskSubject is ManagementTaskSubject.Application && managementTaskAction is ManagementTaskAction.PerformanceProfiling;
    }

    /// <summary>
    /// Handles the execution of management task.
    /// </summary>
    /// <param name="request">
    /// Remote management message containing task request.
    /// </param>
    /// <param name="cancellationToken">
    /// Cancellation source that monitors for cancellation requests.
    /// </param>
    /// <returns>
    /// A boolean value that identifies whether method successfully handled the task.
    /// </returns>
    protected override async Task<bool> HandleInternalAsync(ManagementTaskRequest request, CancellationToken cancellationToken)
    {
        // A request with the same RequestId as the task already taken is treated as handled, with
        // no second session. If there is no current task and the request is not a ManagementTask,
        // both sides are null and this also returns true.
        if (CurrentTask?.RequestId == (request as ManagementTask)?.RequestId)
        {
            return true;
        }

        // Set before any step runs and not cleared on failure, so a repeat of the same request
        // stops at the check above.
        CurrentTask = request as ManagementTask;

        // The property is read through dynamic binding and the value is thrown away. The read sits
        // outside the try block, so any exception it raises leaves this method instead of becoming
        // a false result.
        _ = (string)((dynamic)_defaultDbContext).PhysicalDatabaseFilePath.ToString();

        try
        {
            LogTaskActivity(LogLevel.Debug, $"Execution started");

            LogTaskActivity(LogLevel.Debug, $"Verifying profiler library accessibility");
            (await TaskExtensions.TryAsync(EnsureProfilerLibraryAsync, delegate (TryOptions options)
            {
                // Asks for 3 retries spaced 5 seconds apart, with each failed try logged. A false
                // result then becomes an exception through ThrowIfNot, which the catch below turns
                // into false.
                options.RetryCount      = 3u;
                options.RetryInterval   = TimeSpan.FromSeconds(5d);
                options.ExceptionHandler = delegate (Exception exception, int tryNumber)
                {
                    LogTaskActivity(exception, "Verifying profiler library accessibility failed!");
                };
            })).ThrowIfNot(true, "Unable to verify profiler library accessibility!");

            LogTaskActivity(LogLevel.Debug, "Reporting the task start to the cloud");
            (await TaskExtensions.TryAsync(async () => await _managementTaskApiClient.ReportSelfProfilingTaskHandlingAsync((request as ManagementTask)!.RequestId), delegate (TryOptions options)
            {
                // The start is reported with the request's RequestId, so the cloud links the later
                // uploads to it.
                options.RetryCount       = 3u;
                options.RetryInterval    = TimeSpan.FromSeconds(5d);
                options.ExceptionHandler = delegate (Exception exception, int tryNumber)
                {
                    LogTaskActivity(exception, "Reporting the task start to the cloud failed!");
                };
            })).ThrowIfNot(true, "Unable to report the task start to the cloud!");

            LogTaskActivity(LogLevel.Debug, "Starting profiling session");
            (await TaskExtensions.TryAsync(StartProfilingSessionAsync, delegate (TryOptions options)
            {
                // Allows up to 3600 retries 5 seconds apart, which is 18000 seconds or about 5
                // hours. No exception handler is set, so individual failed tries are not logged
                // here.
                options.RetryCount      = 3600u;
                options.RetryInterval   = TimeSpan.FromSeconds(5d);
            })).ThrowIfNot(true, "Unable to start profiling session!");
        }
        catch (Exception exception)
        {
            LogTaskActivity(exception, "Profiling task execution failed!");
            return false;
        }

        LogTaskActivity(LogLevel.Debug, $"Started");
        return true;
    }

    /// <summary>
    /// Ensures that profiling utility required libraries and binaries are available
    /// </summary>
    /// <returns>
    /// Task that represents the asynchronous operation and yields a boolean value indicating the availability of required library or binary files.
    /// Returns <c>True</c> when the required binaries are already available or if extraction of the required files from the compressed archive is successful. Otherwise, <c>False</c> is returned.
    /// </returns>
    private async Task<bool> EnsureProfilerLibraryAsync()
    {
        // The executable's presence is the only check, so a tool that was already extracted skips
        // the archive entirely.
        if (File.Exists(_primaryProfilerToolPath))
        {
            return true;
        }

        if (!File.Exists(_primaryProfilerArchivePath))
        {
            // A missing archive throws rather than returning false, and the message carries the
            // expected path.
            throw new Exception($"File not found {_primaryProfilerArchivePath}");
        }

        await using var archiveFileStream = File.OpenRead(_primaryProfilerArchivePath);
        using var archive = new ZipArchive(archiveFileStream, ZipArchiveMode.Read);
        archive.Entries.ForEach(delegate (ZipArchiveEntry e)
        {
            var entry = archive.GetEntry(e.FullName)!;
            // Entry paths are joined onto the tool's own folder, so the archive's internal folder
            // layout is recreated there.
            var destinationFilePath = Path.Join(Path.GetDirectoryName(_primaryProfilerToolPath), e.FullName);

            // An entry whose name ends in a forward slash or the platform directory separator is
            // created as a directory only. Every other entry gets its parent directory created
            // first, then its file extracted.
            if (entry.FullName.EndsWith('/') || entry.FullName.EndsWith(Path.DirectorySeparatorChar))
            {
                Directory.CreateDirectory(destinationFilePath);
            }
            else
            {
                Directory.CreateDirectory(Path.GetDirectoryName(destinationFilePath)!);
                // Overwriting lets a partial earlier extraction be completed on a retry.
                entry.ExtractToFile(destinationFilePath, overwrite: true);
            }
        });

        return true;
    }

    private Task<bool> StartProfilingSessionAsync()
    {
        // The previous source is disposed before it is replaced, so repeated start attempts
        // through the retry loop do not leave older sources behind.
        _profilingCancellation?.Dispose();
        _profilingCancellation = new CancellationTokenSource();
        _profilingCancellation.Token.Register(delegate
        {
            LogTaskActivity(LogLevel.Debug, "Profiling session cancelled");
        });

        // The callback runs once per output file the profiler hands back, and uploads it with 3
        // retries spaced 5 seconds apart.
        new SuperluminalProfiler(_primaryProfilerDirectoryPath, _profilingOutputDirectoryPath, async delegate (string outputFile)
        {
            LogTaskActivity(LogLevel.Debug, "Uploading profiling output file");
            (await TaskExtensions.TryAsync(UploadResultsAsync, outputFile, delegate (TryOptions options)
            {
                options.RetryCount       = 3u;
                options.RetryInterval    = TimeSpan.FromSeconds(5d);
                options.ExceptionHandler = delegate (Exception exception, int tryNumber)
                {
                    LogTaskActivity(exception, "Profiling output file upload failed!");
                };
            })).ThrowIfNot(true, "Unable to uploading profiling output file!");
        }, 40d, 120d)
        .EnableProfiling((TimeSpan)((Dictionary<string, object>)((ManagementTaskRequest)CurrentTask).Parameters)["RequestedDuration"], _profilingCancellation.Token)
        .ContinueWith(delegate (Task _)
        {
            LogTaskActivity(LogLevel.Debug, $"Profiling session completed {(_.IsCompletedSuccessfully ? "successfully" : "with errors")}");
        });

        // Returns true as soon as the session has been launched, not when it finishes.
        return Task.FromResult(true);
    }

    private Task<bool> StopProfilingSessionAsync()
    {
        // Cancelling fires the logging callback registered at session start.
        _profilingCancellation?.Cancel();
        _profilingCancellation!.Dispose();

        return Task.FromResult(true);
    }

    private async Task<bool> UploadResultsAsync(string profilingOutputFile)
    {
        // Fetched on every upload. The first organization's Id goes into the file name, or
        // "UNKNOWN" if there is none.
        var organizatonInfo = await _organizationApiClient.GetCurrentUserAsync();

        _perTaskShortUniqueId ??= StringExtensions.GenerateLocallyUniqueId(StringExtensions.LocallyUniqueIdGenerationEpoch, IdUniquenessSensitivity.Low, DateTime.Now, 8);

        string uniqueProfilingOutputFileName = $"{Context.Runtime.CurrentAccountUser.Replace("@", "-")}_{Context.Runtime.ActiveInstallation.CloudId}_{(organizatonInfo.Organizations.FirstOrDefault()?.Id.ToString() ?? "UNKNOWN")}_{_perTaskShortUniqueId}_perflog_{(++_perTaskLastOutputNumber).ToString().PadLeft(3, '0')}.zip";

        var filesToArchive = new List<FileInfo>();

        // A path that no longer exists is skipped, which leaves the archive empty.
        foreach (var fileName in new[] { profilingOutputFile })
        {
            if (File.Exists(fileName))
            {
                filesToArchive.Add(new FileInfo(fileName));
            }
        }

        LogTaskActivity(LogLevel.Debug, "Creating a compressed archive of profiling output data: \n\t{FilesToArchive}", string.Join("\n\t", filesToArchive.Select((FileInfo fileToArchive) => fileToArchive.FullName)));
        await using var uploadStream = File.OpenWrite(Path.Join(_profilingOutputDirectoryPath, uniqueProfilingOutputFileName));
        // The archive is disposed before the file is reopened below, because its central directory
        // is written only on disposal.
        using (var archive = new ZipArchive(uploadStream, ZipArchiveMode.Create))
        {
            foreach (var sFileToArchive in filesToArchive)
            {
                // FileShare.ReadWrite lets the file be read while another process still holds it
                // open for writing.
                using var openFile = File.Open(sFileToArchive.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                var zipEntry = archive.CreateEntry(sFileToArchive.Name, CompressionLevel.Optimal);
                using var zipStream = zipEntry.Open();
                await openFile.CopyToAsync(zipStream);
                await zipStream.FlushAsync();
            }
        }

        LogTaskActivity(LogLevel.Debug, "Initiating profiling output upload. File name: {uniqueProfilingOutputFileName}", uniqueProfilingOutputFileName);
        await using var openUploadFileStream = File.OpenRead(Path.Join(_profilingOutputDirectoryPath, uniqueProfilingOutputFileName));

        // The zipped file is uploaded under the current task's RequestId, and the client's boolean
        // result becomes the result of this try.
        return await _managementTaskApiClient.UploadSelfProfilingOutputAsync(CurrentTask.RequestId, openUploadFileStream, uniqueProfilingOutputFileName);
    }
}
