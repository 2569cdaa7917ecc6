/*
 * Tests FileSystemModule.SynchFileExceptionsAsync, with the test class registered as the cloud's
 * file-error log client so each sent report lands in _sent. SeedAsync migrates the database,
 * clears the error history through the service, then adds the test's rows, so a report covers only
 * those rows. The tests check grouping by file with its cloud id, that the most frequent file is
 * kept among eleven, and that old errors alone send nothing.
 */
using Autofac;
using Sytetor.Backup.Desktop.FileSystem;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Service;
using Sytetor.Backup.Desktop.Tests.Share;
using Xunit;
using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;

namespace Sytetor.Backup.Desktop.Tests.FileSystem;

/// <summary>
/// The file-system module's daily pass: the file errors of the last two days are reported to the
/// cloud by the files' cloud ids, and the local history is cleared.
/// </summary>
[Collection(CoreCollection.Name)]
public class FileExceptionSyncTests : IDisposable, IFileExceptionLogApiClientV2
{
    /// <summary>
    /// Every report the module sent, in order.
    /// </summary>
    private readonly List<FileExceptionApiContractV2> _sent = new();
    private readonly StartupContainer _agent;
    private readonly IContainer _container;

    public FileExceptionSyncTests()
    {
        // The agent's container; the cloud's file-error log is the test's.
        _agent = new StartupContainer(builder => builder.RegisterInstance(this).As<IFileExceptionLogApiClientV2>().ExternallyOwned());
        _container = _agent.Container;
    }

    public void Dispose() => _agent.Dispose();

    /// <summary>
    /// Records the contract instead of sending it anywhere.
    /// </summary>
    public Task CreateAsync(FileExceptionApiContractV2 apiContract)
    {
        _sent.Add(apiContract);
        return Task.CompletedTask;
    }

    /// <summary>
    /// The history is emptied through the service first: the report covers every stored error.
    /// </summary>
    private async Task SeedAsync(params object[] rows)
    {
        // The first call only migrates, so the history table exists before it is cleared.
        AgentContainer.SeedDatabase(_container);
        var context = _container.Resolve<IFileSystemContext>();
        await _container.Resolve<IFileExceptionHistoryService>().ClearAsync(context.MessageFactory.CreateServiceRequest(this));
        AgentContainer.SeedDatabase(_container, rows);
    }

    /// <summary>
    /// Each entry sits under a new random folder, so no two tests share a path.
    /// </summary>
    private static File Entry(string name) => FileSystemEntryFiltererTests.Entry($"/errors-{Guid.NewGuid():N}/{name}", 1);

    private static FileExceptionHistory Error(File file, DateTime date) => new(0, file.Path, "locked", FileExpcetionType.UnableToRead) { File = file, CreatedDate = date };

    [Fact]
    public async Task FileErrorsOfTheLastTwoDays_AreReportedByCloudId()
    {
        var locked = Entry("locked.pst");
        // Only this file has a cloud id, and the report carries it as the entry's FileExceptionId.
        locked.CloudId = 77;
        var old = Entry("old.txt");
        // locked has errors today and yesterday, while old's only error is three days back. The
        // report should hold one file with two retries.
        await SeedAsync(locked, old,
            Error(locked, DateTime.Now), Error(locked, DateTime.Now.AddDays(-1)), Error(old, DateTime.Now.AddDays(-3)));

        var module = (FileSystemModule)_container.Resolve<IFileSystemModule>();
        Assert.True(await module.SynchFileExceptionsAsync());

        var report = Assert.Single(_sent);
        Assert.Equal(2, report.TotalRetriedCount);
        Assert.Equal(1, report.TotalFileCount);
        var entry = Assert.Single(report.Exceptions);
        Assert.Equal((77L, 2, locked.Path), (entry.FileExceptionId, entry.Count, entry.Path));
    }

    [Fact]
    public async Task OfMoreThanTenFilesWithErrors_TheTenMostFrequentAreReported()
    {
        var files = Enumerable.Range(0, 11).Select(i => Entry($"{i}.txt")).ToArray();
        // Eleven files with one error each, plus a second error for files[10]; having the most
        // errors, it must be reported with count 2.
        await SeedAsync([.. files, .. files.Select(file => Error(file, DateTime.Now)), Error(files[10], DateTime.Now)]);

        Assert.True(await ((FileSystemModule)_container.Resolve<IFileSystemModule>()).SynchFileExceptionsAsync());

        Assert.Contains(Assert.Single(_sent).Exceptions, entry => (entry.Path, entry.Count) == (files[10].Path, 2));
    }

    [Fact]
    public async Task WithNoRecentErrors_NothingIsSent_AndClearEmptiesTheHistory()
    {
        var old = Entry("old.txt");
        // The only error is five days old, so the sync sends nothing yet still returns true.
        await SeedAsync(old, Error(old, DateTime.Now.AddDays(-5)));
        var service = _container.Resolve<IFileExceptionHistoryService>();
        var context = _container.Resolve<IFileSystemContext>();

        Assert.True(await ((FileSystemModule)_container.Resolve<IFileSystemModule>()).SynchFileExceptionsAsync());
        Assert.Empty(_sent);

        Assert.True((await service.ClearAsync(context.MessageFactory.CreateServiceRequest(this))).IsSuccessful);
        // After ClearAsync, a report reaching back five days has no retries.
        var report = await service.GetExceptionReportAsync(context.MessageFactory.CreateServiceRequest(this, DateTime.Now.AddDays(-5)));
        Assert.Equal(0, report.Data.TotalRetriedCount);
    }
}
