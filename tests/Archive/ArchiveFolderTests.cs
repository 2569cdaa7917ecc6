using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application;
using Sytetor.Backup.Desktop.Interoperability.Domains.Archive.Services;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Models;
using Sytetor.Backup.Desktop.Interoperability.EventDispatcher;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Interaction.TopicKeyStore;
using Sytetor.Backup.Desktop.Tests.Share;
using Sytetor.Backup.Desktop.Tests.TaskScheduling;
using Xunit;

namespace Sytetor.Backup.Desktop.Tests.Archive;

/// <summary>
/// A folder archived through the archive service of the agent's container, with the file-system part's
/// discovery, the agent's database and event bus, against the cloud stand-in.
/// </summary>
[Collection(AgentHost.Collection)]
public class ArchiveFolderTests : IAsyncLifetime
{
    /// <summary>
    /// xUnit builds one instance per test, so each test gets its own new temporary folder with this
    /// prefix.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("invoices-").FullName;
    private StartupContainer _agent = null!;

    public async Task InitializeAsync()
    {
        _agent = await DataAccess.DataAccessServiceTests.StartAsync();
        // As the host's start does first: the application manager's initialisation (the central logger).
        Assert.True(await _agent.Resolve<IApplicationManagerModule>().InitializeAsync("test"));
        await CloudHost.SignInAsync(_agent.Container);
    }

    public Task DisposeAsync()
    {
        _agent.Dispose();
        // Deletes recursively, taking every file the test wrote.
        Directory.Delete(_root, true);
        return Task.CompletedTask;
    }

    [Fact]
    public async Task AFolderNotBackedUpIsArchived_TheCloudKeepsItsTreeAndBytes()
    {
        // Three folders (root, 2025, 2025/q4) and four files, one at the root, one in 2025 and two
        // in q4.
        Directory.CreateDirectory(Path.Join(_root, "2025", "q4"));
        var contents = new Dictionary<string, string>
        {
            [Path.Join(_root, "summary.txt")] = "summary", [Path.Join(_root, "2025", "inv-001.pdf")] = "first",
            [Path.Join(_root, "2025", "q4", "inv-003.pdf")] = "third", [Path.Join(_root, "2025", "q4", "inv-004.pdf")] = "fourth",
        };
        foreach (var (path, text) in contents) System.IO.File.WriteAllText(path, text);
        var service = _agent.Resolve<IArchiveService>();
        var cloud = _agent.Resolve<IArchiveApiClient>();

        var response = await service.ArchiveAsync(service.Context.MessageFactory.CreateServiceRequest(this, _root));

        // If the archive fails, the agent's error log lines become the assertion message.
        Assert.True(response.Data, string.Join("\n", _agent.Log.Where(line => line.StartsWith("Error"))));
        // Each cloud folder holds the same folders and files as its folder on the disk.
        var folders = (await cloud.GetArchiveFoldersAsync()).Where(folder => folder.Path.StartsWith(_root)).ToList();
        Assert.Equal(new[] { _root, Path.Join(_root, "2025"), Path.Join(_root, "2025", "q4") }, folders.Select(folder => folder.Path).Order());
        foreach (var folder in folders)
            Assert.Equal(Directory.GetFileSystemEntries(folder.Path).Order(), (await cloud.GetArchiveItemsAsync(folder.Id)).Select(item => item.Path).Order());
        // One temporary file is reused as the target of every download.
        var stored = Path.GetTempFileName();
        foreach (var file in (await cloud.GetArchiveFilesAsync()).Where(file => file.Path.StartsWith(_root)))
        {
            Assert.True(await cloud.DownloadArchiveFileAsync(new ArchiveItemInfo { CloudId = file.Id }, stored));
            Assert.Equal(contents[file.Path], System.IO.File.ReadAllText(stored));
            // Removing each match makes the final Empty check prove every written file came back.
            // A second cloud file with the same path would throw on the lookup.
            contents.Remove(file.Path);
        }
        System.IO.File.Delete(stored);
        Assert.Empty(contents);
        // The progress rows are expected to be gone once the archive completes.
        Assert.Empty(await _agent.Resolve<IDataEntityRepository<TempArchive, long>>().GetAllAsync());

        // Archived again after a file is added: the folder's archive is reused and the new file goes under it.
        var added = Path.Join(_root, "2025", "inv-005.pdf");
        System.IO.File.WriteAllText(added, "fifth");
        // The archive id recorded for the root folder in the first run.
        var archiveId = folders.Single(folder => folder.Path == _root).Archive.Id;

        response = await service.ArchiveAsync(service.Context.MessageFactory.CreateServiceRequest(this, _root));

        Assert.True(response.Data, string.Join("\n", _agent.Log.Where(line => line.StartsWith("Error"))));
        var items = new List<string>();
        // Only the 2025 folder of that same archive counts, so the new file must sit under the
        // reused archive and not under a new one.
        foreach (var folder in (await cloud.GetArchiveFoldersAsync()).Where(folder => folder.Path == Path.Join(_root, "2025") && folder.Archive.Id == archiveId))
            items.AddRange((await cloud.GetArchiveItemsAsync(folder.Id)).Select(item => item.Path));
        Assert.Contains(added, items);
    }

    [Fact]
    public async Task AResumedArchiveIsFinishedOnceItsFileIsSynchronized()
    {
        var file = Path.Join(_root, "late.pdf");
        System.IO.File.WriteAllText(file, "late");
        var archive = await _agent.Resolve<IArchiveApiClient>().CreateArchiveAsync();
        var progress = _agent.Resolve<IDataEntityRepository<TempArchive, long>>();
        // The root row is already uploaded and its file row is not, which leaves the run pending
        // for StartAsync to resume.
        var root = await progress.CreateAsync(new TempArchive { ArchiveCloudId = archive.Id, NativePath = _root, IsUploaded = true });
        await progress.CreateAsync(new TempArchive { ParentId = root.Id, ArchiveCloudId = archive.Id, NativePath = file });
        var service = _agent.Resolve<IArchiveService>();

        // The pending run is resumed, then the file's upload succeeds; its file carries the archive's id, as every row does.
        Assert.True((await service.StartAsync()).Data);
        // The event goes out on the SynchronizationResult topic, named by its string form.
        await _agent.Resolve<IPublisher>().PublishAsync(new SynchronizationEvent { IsSucceded = true, File = new Desktop.Interoperability.Domains.DataAccess.Model.File { Path = file, CloudId = archive.Id } },
            SynchronizationTopic.SynchronizationResult.ToString());

        // The rows are removed asynchronously after the event, so this polls for up to 5 s (50 ×
        // 100 ms).
        for (var i = 0; i < 50 && (await progress.GetAllAsync()).Any(); i++) await Task.Delay(100);
        Assert.Empty(await progress.GetAllAsync());
        Assert.True((await _agent.Resolve<IArchiveApiClient>().GetArchiveAsync(archive.Id)).IsFinish);
    }
}
