using Autofac;
using Sytetor.Backup.Desktop.FileSystem;
using Sytetor.Backup.Desktop.FileSystem.Context;
using Sytetor.Backup.Desktop.FileSystem.Factory;
using Sytetor.Backup.Desktop.FileSystem.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Service;
using Xunit;
using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;

namespace Sytetor.Backup.Desktop.Tests.FileSystem;

/// <summary>
/// The file-system module's daily pass: the file errors of the last two days are reported to the
/// cloud by the files' cloud ids, and the local history is cleared.
/// </summary>
[Collection("agent database")]
public class FileExceptionSyncTests : IDisposable, IFileExceptionLogApiClientV2
{
    private readonly List<FileExceptionApiContractV2> _sent = new();
    private readonly IContainer _container;

    public FileExceptionSyncTests()
    {
        _container = AgentContainer.Build(builder =>
        {
            builder.RegisterType<FileSystemModule>().As<IFileSystemModule>().SingleInstance();
            builder.RegisterType<FileSystemContext>().As<IFileSystemContext>().SingleInstance();
            builder.RegisterType<FileSystemObjectFactory>().As<IFileSystemObjectFactory>().SingleInstance();
            builder.RegisterType<FileSystemMessageFactory>().As<IFileSystemMessageFactory>().SingleInstance();
            builder.RegisterType<FileSystemEventFactory>().As<IFileSystemEventFactory>().SingleInstance();
            builder.RegisterType<FileExceptionHistoryService>().As<IFileExceptionHistoryService>().SingleInstance();
            builder.RegisterInstance(this).As<IFileExceptionLogApiClientV2>();
        }, _ => { });
    }

    public void Dispose() => _container.Dispose();

    public Task CreateAsync(FileExceptionApiContractV2 apiContract)
    {
        _sent.Add(apiContract);
        return Task.CompletedTask;
    }

    private static FileExceptionHistory Error(File file, DateTime date) => new(0, file.Path, "locked", FileExpcetionType.UnableToRead) { File = file, CreatedDate = date };

    [Fact]
    public async Task FileErrorsOfTheLastTwoDays_AreReportedByCloudId()
    {
        var locked = FileSystemEntryFiltererTests.Entry("/backup/locked.pst", 1);
        locked.CloudId = 77;
        var old = FileSystemEntryFiltererTests.Entry("/backup/old.txt", 1);
        AgentContainer.ResetDatabase(_container, locked, old,
            Error(locked, DateTime.Now), Error(locked, DateTime.Now.AddDays(-1)), Error(old, DateTime.Now.AddDays(-3)));

        var module = (FileSystemModule)_container.Resolve<IFileSystemModule>();
        Assert.True(await module.SynchFileExceptionsAsync());

        var report = Assert.Single(_sent);
        Assert.Equal(2, report.TotalRetriedCount);
        Assert.Equal(1, report.TotalFileCount);
        var entry = Assert.Single(report.Exceptions);
        Assert.Equal((77L, 2, "/backup/locked.pst"), (entry.FileExceptionId, entry.Count, entry.Path));
    }

    [Fact]
    public async Task WithNoRecentErrors_NothingIsSent_AndClearEmptiesTheHistory()
    {
        var old = FileSystemEntryFiltererTests.Entry("/backup/old.txt", 1);
        AgentContainer.ResetDatabase(_container, old, Error(old, DateTime.Now.AddDays(-5)));
        var service = _container.Resolve<IFileExceptionHistoryService>();
        var context = _container.Resolve<IFileSystemContext>();

        Assert.True(await ((FileSystemModule)_container.Resolve<IFileSystemModule>()).SynchFileExceptionsAsync());
        Assert.Empty(_sent);

        Assert.True((await service.ClearAsync(context.MessageFactory.CreateServiceRequest(this))).IsSuccessful);
        var report = await service.GetExceptionReportAsync(context.MessageFactory.CreateServiceRequest(this, DateTime.Now.AddDays(-5)));
        Assert.Equal(0, report.Data.TotalRetriedCount);
    }
}
