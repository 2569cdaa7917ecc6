using Autofac;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Audit;
using Sytetor.Backup.Desktop.Interoperability.Base.ExceptionHandling;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Tools;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.CloudOperations;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.ManagedFileSystemEntry;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Services;
using Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.Models;
using Sytetor.Backup.Desktop.Synchronization.Components.Upload;
using Sytetor.Backup.Desktop.Synchronization.Services;
using Sytetor.Backup.Desktop.Tests.DataAccess;
using Sytetor.Backup.Desktop.Tests.Share;
using Xunit;
using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;

namespace Sytetor.Backup.Desktop.Tests.Synchronization;

/// <summary>
/// The upload queue's rules in the agent's upload service (the agent's container over a new workspace database):
/// the order of the synchronisation list, and how often an upload that fails is tried.
/// </summary>
[Collection(CoreCollection.Name)]
public class FileUploadQueueTests : IDisposable
{
    /// <summary>
    /// xUnit builds one class instance per test, so each test gets a folder of its own.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("upload-queue-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    /// <summary>
    /// Sets only the name, path and Backup managed type; the tests then use the Id of the returned
    /// entity.
    /// </summary>
    private static async Task<File> CreateFileAsync(StartupContainer agent, string path)
        => await agent.Resolve<IDataEntityRepository<File, long>>().CreateAsync(new File { Name = Path.GetFileName(path), Path = path, ManagedType = ManagedFileSystemEntryType.Backup });

    [Fact]
    public async Task SynchronizationList_RunningUploadsByProgressLowestFirst_ThenFinishedOnesNewestFirst()
    {
        // Disposed at the end of the test, which stops the modules it loaded.
        using var agent = await DataAccessServiceTests.StartAsync();
        var uploads = (FileUploadService)agent.Resolve<IFileUploadService>();
        var tasks = agent.Resolve<IDataEntityRepository<UploadTask, long>>();
        var files = new Dictionary<string, File>();
        // Seven files with distinct names, so list items can be told apart by file name without
        // extension.
        foreach (var name in new[] { "older", "again", "newer", "nearly", "half", "cancelled", "done" })
            files[name] = await CreateFileAsync(agent, $"/data/{name}.txt");

        // Finished uploads, oldest first, as each upload ends; "again" is uploading once more.
        foreach (var name in new[] { "older", "again", "newer" })
            await uploads.FinalizeSynchronizationAsync(null, Task.CompletedTask, new GetVersionReadyEvent { File = files[name] });
        // The test expects the InProgress and Waiting tasks in the list, the Cancelled and
        // TransferCompleted ones left out, and "again" listed once as running.
        foreach (var (name, progress, status) in new[] { ("nearly", 0.9, FileTransferStatus.InProgress), ("again", 0.5, FileTransferStatus.InProgress),
                     ("half", 0.2, FileTransferStatus.Waiting), ("cancelled", 0.1, FileTransferStatus.Cancelled), ("done", 1.0, FileTransferStatus.TransferCompleted) })
            await tasks.CreateAsync(new UploadTask { FileId = files[name].Id, Progress = progress, Status = status });

        var list = (await uploads.GetSynchronizationListAsync()).Data.Select(item => Path.GetFileNameWithoutExtension(item.FileName));

        // Worked order: running uploads by ascending progress (half 0.2, again 0.5, nearly 0.9),
        // then finished ones newest first (newer before older). "again" is not repeated as
        // finished, and "cancelled" and "done" are absent.
        Assert.Equal(["half", "again", "nearly", "newer", "older"], list);
    }

    [Fact]
    public async Task FailingUpload_IsTriedFiveTimesInAll_ThenListedAsFailedAndItsTaskDropped()
    {
        var starts = new List<UploadTask>();
        // Replaces the single part uploader with one that always throws, and shares the list that
        // records each start.
        using var agent = await DataAccessServiceTests.StartAsync(builder => builder.RegisterType<LockedVersionUploader>()
            .As<SinglePartUploaderSimple>().WithParameter(TypedParameter.From(starts)));
        var uploads = (FileUploadService)agent.Resolve<IFileUploadService>();
        var path = Path.Join(_folder, "report.docx");
        // The version file must exist; "draft" is five bytes, matching VersionLength 5.
        System.IO.File.WriteAllText(path, "draft");
        var file = await CreateFileAsync(agent, path);
        var ready = new VersionReadyEvent { File = file, LocalVersionInfo = new VersionInfo { ContentType = VersionContentType.Path, VersionType = VersionType.Base, VersionPath = path, VersionLength = 5 } };
        var tasks = agent.Resolve<IDataEntityRepository<UploadTask, long>>();
        // Finished means the list has an entry for the file and no UploadTask for it remains.
        async Task<bool> FinishedAsync() => (await uploads.GetSynchronizationListAsync()).Data.Any(item => item.FileId == file.Id)
                                            && !(await tasks.QueryAsync(task => task.FileId == file.Id)).Any();

        // As the version-ready consumer hands it on: versioned, queued, then uploaded.
        await uploads.ScheduleFileUploadAsync(ready);
        // Polls every 100 ms for at most 300 rounds, about 30 seconds in all.
        for (var i = 0; i < 300 && !await FinishedAsync(); i++) await Task.Delay(100);

        Assert.True(await FinishedAsync());
        // StartNewAsync is called five times, and the event's retry counter also ends at 5.
        Assert.Equal(5, starts.Count);
        Assert.Equal(5, ready.NumberOfRetries);
        // The failed file is listed, but its entry is not successful.
        Assert.False((await uploads.GetSynchronizationListAsync()).Data.Single(item => item.FileId == file.Id).IsSuccessful);
    }

    [Fact]
    public async Task SinglePartUpload_OfATaskWithOnlyAFileId_FailsAsAnUploadAndNotOnTheMissingFile()
    {
        using var agent = await DataAccessServiceTests.StartAsync();
        await CloudHost.SignInAsync(agent.Container);
        var uploader = agent.Resolve<SinglePartUploaderSimple>();
        uploader.Logger = agent.Resolve<ILogger<FileUploadQueueTests>>();
        // Task.FromResult as the save handler returns the task unchanged, with no database write.
        uploader.UploadTaskSaveHandler = Task.FromResult;
        // Answers every upload exception with Abort as the suggested flow.
        uploader.UploadExceptionHandlerAsync = _ => Task.FromResult(new ActivityDirective { SuggestedFlow = ActivityFlow.Abort });
        var path = Path.Join(_folder, "report.docx");
        System.IO.File.WriteAllText(path, "draft");

        // The cloud knows no such operation, so it refuses the upload, and that refusal is what fails it.
        var error = await Record.ExceptionAsync(() => uploader.StartNewAsync(new UploadTask { FileId = 7, VersionPath = path, OperationId = "unknown" }));

        // The message must be the cloud's refusal, not an error about the task carrying only
        // FileId 7 and no loaded File.
        Assert.Equal("Unknown operation.", error?.Message);
    }

    /// <summary>The uploader, the outside edge: it cannot start, the version file being locked by another program.</summary>
    private sealed class LockedVersionUploader(IStreamApiClient streamApi, ISynchronizationHelper synchronizationHelper, IStreamCompressor streamCompressor,
        ISynchronizationConfiguration config, List<UploadTask> starts) : SinglePartUploaderSimple(streamApi, synchronizationHelper, streamCompressor, config)
    {
        /// <summary>
        /// Records the task under the list's lock, then throws an ActivityException that wraps an
        /// IOException before any upload work.
        /// </summary>
        public override Task StartNewAsync(UploadTask uploadTask, CancellationToken ct = default)
        {
            lock (starts) starts.Add(uploadTask);
            throw new ActivityException(this, ActivityOrigin.LocalService, ActivityDomain.Synchronization, ActivityCharacteristics.Read,
                ActivityExceptionType.Error, 0, string.Empty, "The version file is locked.", new IOException("locked"));
        }
    }
}
