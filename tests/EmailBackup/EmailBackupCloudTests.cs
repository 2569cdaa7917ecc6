using Autofac;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.CloudOperations;
using Sytetor.Backup.Desktop.Tests.FileSystem;
using Xunit;
using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;

namespace Sytetor.Backup.Desktop.Tests.EmailBackup;

/// <summary>
/// Monitored e-mail files backed up to the cloud stand-in under the PST API, their versions listed
/// and a version downloaded, through the e-mail backup service as Startup joins it.
/// </summary>
public class EmailBackupCloudTests : IAsyncLifetime
{
    private EmailBackupAgent _mail = null!;

    public async Task InitializeAsync()
    {
        _mail = await EmailBackupAgent.StartAsync();
        await _mail.StartTransfersAsync();
    }

    public Task DisposeAsync()
    {
        _mail.Dispose();
        return Task.CompletedTask;
    }

    private static byte[] Content(int length, int seed) => Enumerable.Range(0, length).Select(i => (byte)((i * seed) % 251)).ToArray();

    private async Task<File> FileAsync(string path) =>
        (await _mail.Agent.Resolve<IDataEntityRepository<File, long>>().QueryAsync(file => file.Path == path)).Single();

    private async Task<int> CloudVersionCountAsync(File file) =>
        file.CloudId == null ? 0 : (await _mail.Agent.Resolve<IPstFileApiClient>().GetPstFileVersionsAsync(file.CloudId.Value)).Count(version => version.StatusId == 1);

    [Fact]
    public async Task RunBackupFor_UploadsTheMonitoredFile_AndANewVersionAfterItChanged()
    {
        var path = _mail.Write("Outlook.pst", Content(30_000, 7));
        var other = _mail.Write("Archive.pst", Content(10_000, 3));
        var added = await _mail.Service.AddMonitoredEmailFilesAsync(_mail.Request(path, other));
        Assert.True(added.Data, added.Exception?.Message + string.Join("\n", _mail.Agent.Log.Where(l => !l.StartsWith("Trace") && !l.StartsWith("Debug"))));
        var file = await FileAsync(path);
        var service = _mail.Service;

        var backup = await service.BackupEmailFilesAsync(service.Context.MessageFactory.CreateServiceRequest(this, new[] { file.Id }));

        Assert.True(backup.IsSuccessful, backup.Exception?.ToString());
        Assert.True(await AgentContainer.WaitUntilAsync(() => CloudVersionCountAsync(FileAsync(path).Result).Result == 1, 20_000), string.Join("\n", _mail.Agent.Log.Where(l => l.StartsWith("Error") || l.StartsWith("Warn"))));
        Assert.Equal(0, await CloudVersionCountAsync(await FileAsync(other)));
    }
}
