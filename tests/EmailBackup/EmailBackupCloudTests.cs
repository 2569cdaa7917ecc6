/*
 * Tests the e-mail backup service end to end on an agent started by EmailBackupAgent. Files are
 * written, added to monitoring or found by the search, and backed up. Their stored versions,
 * schedule items and downloads are then checked through the PST API client. Each test gets a fresh
 * agent with transfers started in InitializeAsync, released in DisposeAsync. BackupAsync waits
 * until every returned transfer item reports Successful, so version counts read after it see
 * finished uploads. The first two tests call StartSessionResultsAsync before their first backup so
 * the upload results reach the backup session.
 */
using Autofac;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.EmailBackup.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.EmailBackup;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;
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
    /// <summary>
    /// Assigned in InitializeAsync, which xUnit runs before each test body.
    /// </summary>
    private EmailBackupAgent _mail = null!;

    public async Task InitializeAsync()
    {
        _mail = await EmailBackupAgent.StartAsync();
        // Transfers are started only after the agent is up; EmailBackupTests, which checks only
        // settings, does not start them.
        await _mail.StartTransfersAsync();
    }

    public Task DisposeAsync()
    {
        // Disposing the agent is all the teardown needs, so an already completed task is returned.
        _mail.Dispose();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Deterministic test bytes: byte i is (i * seed) mod 251, so Content(5, 7) gives 0, 7, 14, 21,
    /// 28. Two seeds at the same length give different content, which is how a rewritten file gets
    /// a new version.
    /// </summary>
    private static byte[] Content(int length, int seed) => Enumerable.Range(0, length).Select(i => (byte)((i * seed) % 251)).ToArray();

    /// <summary>
    /// Reads the agent's stored File row for the path; Single throws unless exactly one row has
    /// that path, so a path that was never stored fails here.
    /// </summary>
    private async Task<File> FileAsync(string path) =>
        (await _mail.Agent.Resolve<IDataEntityRepository<File, long>>().QueryAsync(file => file.Path == path)).Single();

    /// <summary>
    /// A file with no cloud id counts zero without calling the cloud. Otherwise only the versions
    /// whose StatusId equals 2 are counted.
    /// </summary>
    private async Task<int> CloudVersionCountAsync(File file) =>
        file.CloudId == null ? 0 : (await _mail.Agent.Resolve<IPstFileApiClient>().GetPstFileVersionsAsync(file.CloudId.Value)).Count(version => version.StatusId == 2);

    /// <summary>
    /// Backs up the given ids, or, with none, what the service chooses
    /// (RunBackup_UploadsEveryMonitoredFile expects every monitored file). It asserts success, then
    /// waits up to 20 seconds for each returned item to reach Successful; on timeout it shows the
    /// agent's non-Trace log lines.
    /// </summary>
    private async Task<IServiceResponse<IEnumerable<FileTransferItem>>> BackupAsync(params long[] fileIds)
    {
        var backup = await _mail.Service.BackupEmailFilesAsync(_mail.Service.Context.MessageFactory.CreateServiceRequest(this, fileIds));
        Assert.True(backup.IsSuccessful, backup.Exception?.ToString());
        // Done when the upload service has reported each upload.
        Assert.True(await AgentContainer.WaitUntilAsync(() => backup.Data.All(item => item.Status == FileTransferStatus.Successful), 20_000),
            string.Join("\n", _mail.Agent.Log.Where(l => !l.StartsWith("Trace"))));
        // Returned after the wait, so every item already carries its final status.
        return backup;
    }

    private async Task<int> CloudVersionCountAsync(string path) => await CloudVersionCountAsync(await FileAsync(path));

    // The service's start hands each upload's result to the backup session.
    private async Task StartSessionResultsAsync() =>
        await ((EmailBackupService)_mail.Service).StartEventAsync(_mail.Service.Context.MessageFactory.CreateServiceRequest(this));

    [Fact]
    public async Task RunBackupFor_UploadsTheRequestedFile_AndANewVersionAfterItChanged()
    {
        // Two files are monitored but only the first one's id is backed up, so the other must end
        // with no cloud versions.
        var path = _mail.Write("Outlook.pst", Content(30_000, 7));
        var other = _mail.Write("Archive.pst", Content(10_000, 3));
        Assert.True((await _mail.Service.AddMonitoredEmailFilesAsync(_mail.Request(path, other))).Data);
        var file = await FileAsync(path);
        // Started before the first backup so that both uploads' results reach the session.
        await StartSessionResultsAsync();

        await BackupAsync(file.Id);
        Assert.Equal(1, await CloudVersionCountAsync(path));
        // Seed 11 rewrites the file at the same length with different bytes, so the next backup
        // must add a second version.
        _mail.Write("Outlook.pst", Content(30_000, 11));
        await BackupAsync(file.Id);

        Assert.Equal(2, await CloudVersionCountAsync(path));
        Assert.Equal(0, await CloudVersionCountAsync(other));
        // The backup session gave the file its cloud schedule item, completed by the upload's result.
        var pst = _mail.Agent.Resolve<IPstFileApiClient>();
        // The cloud file record, found by the id stored on the local row, names the schedule item
        // the session gave it.
        var scheduleItemId = (await pst.GetPstFileAsync((await FileAsync(path)).CloudId!.Value)).ScheduleItemId!.Value;
        // Polled with WaitUntilAsync's default five-second limit, because completion may come
        // after BackupAsync has returned.
        Assert.True(await AgentContainer.WaitUntilAsync(() => pst.GetPstScheduleItemAsync(scheduleItemId).Result.StatusId == EmailScheduleItemStatus.Completed));
    }

    [Fact]
    public async Task RunBackup_UploadsEveryMonitoredFile()
    {
        // A .pst and an .ost file, so both extensions go through the same backup.
        string[] paths = [_mail.Write("Outlook.pst", Content(5_000, 7)), _mail.Write("Offline.ost", Content(6_000, 5))];
        Assert.True((await _mail.Service.AddMonitoredEmailFilesAsync(_mail.Request(paths))).Data);
        await StartSessionResultsAsync();

        // No ids are passed; the counts below expect both monitored files to be uploaded.
        await BackupAsync();

        foreach (var path in paths)
            Assert.Equal(1, await CloudVersionCountAsync(path));
        // With every file's schedule item completed, the session ends by completing the schedule.
        Assert.False(await AgentContainer.WaitUntilAsync(() => _mail.Agent.Log.Any(line => line.StartsWith("Error")), 1000), string.Join("\n", _mail.Agent.Log));
    }

    [Fact]
    public async Task UnderTheAutomaticMethod_FoundEmailFiles_AreMonitoredAndBackedUp()
    {
        ((GlobalConfiguration)_mail.Agent.Resolve<IGlobalConfiguration>()).AccountPolicy =
            new AccountPolicy { AllowEmailBackup = true, EmailBackupMethod = EmailBackupMethod.Automatic, EmailBackupFrequency = TimeSpan.FromHours(24) };
        // The search looks at the top of every mounted drive; /dev/shm is one that a test may write to.
        var prefix = $"/dev/shm/mail-{Guid.NewGuid():N}-";
        // The second name's upper-case extension checks that the search matches it as well; both
        // names contain spaces.
        string[] paths = [prefix + "Mailbox 2026.pst", prefix + "Old Archive.PST"];
        System.IO.File.WriteAllBytes(paths[0], Content(30_000, 7));
        System.IO.File.WriteAllBytes(paths[1], Content(4_500, 3));
        try
        {
            // With the policy set to Automatic, the search is expected to put the found files
            // under monitoring, which the listing below checks.
            Assert.True((await _mail.Service.FindEmailFilesAsync(_mail.Service.Context.MessageFactory.CreateServiceRequest(this))).IsSuccessful);
            var monitored = (await _mail.Service.GetMonitoredEmailFilesAsync(_mail.Service.Context.MessageFactory.CreateServiceRequest(this,
                new FileTransferItemInformationOptions { IncludeLocalFileInstance = true }))).Data.Select(item => item.File.Path);
            // Only paths with this test's random prefix are compared, since other files on the
            // drives may also be found.
            Assert.Equal(paths.Order(), monitored.Where(path => path.StartsWith(prefix)).Order());

            await BackupAsync((await FileAsync(paths[0])).Id, (await FileAsync(paths[1])).Id);

            foreach (var path in paths)
                Assert.Equal(1, await CloudVersionCountAsync(path));
        }
        finally
        {
            // Deleted in finally so a failing assertion leaves nothing behind in /dev/shm.
            foreach (var path in paths)
                System.IO.File.Delete(path);
        }
    }

    [Fact]
    public async Task BackedUpVersions_AreListed_AndEachIsDownloadedAsItsBytes()
    {
        // Equal lengths with different seeds, so downloading the wrong version fails the byte
        // comparison.
        byte[] first = Content(40_000, 7), second = Content(40_000, 13);
        var path = _mail.Write("Outlook.pst", first);
        Assert.True((await _mail.Service.AddMonitoredEmailFilesAsync(_mail.Request(path))).Data);
        var file = await FileAsync(path);
        await BackupAsync(file.Id);
        Assert.Equal(1, await CloudVersionCountAsync(path));
        _mail.Write("Outlook.pst", second);
        await BackupAsync(file.Id);
        var service = _mail.Service;

        // Ordering by VersionNumber lines the versions up with first and second, which expects the
        // earlier backup to carry the lower number.
        var versions = (await service.GetMonitoredEmailFileVersionsAsync(service.Context.MessageFactory.CreateServiceRequest(this, file.Id))).Data
            .OrderBy(version => version.VersionNumber).ToList();

        Assert.Equal(2, versions.Count);
        foreach (var (version, content) in versions.Zip([first, second]))
        {
            // Each download goes to a new temporary folder under the file's own name; that folder
            // is deleted after the check.
            var destination = Path.Join(Directory.CreateTempSubdirectory("mail-download-").FullName, file.Name);
            // One FileIdVersionPair asks for that version of the file, and Location is the full
            // destination path.
            var download = await service.DownloadEmailFilesAsync(service.Context.MessageFactory.CreateServiceRequest(this,
                new LocatedDomainItemSet<FileIdVersionPair> { Location = destination, Items = [new FileIdVersionPair { FileId = file.Id, VersionNumber = version.VersionNumber }] }));
            var item = Assert.Single(download.Data);
            // The item's status is polled; on failure its status and message are shown.
            Assert.True(await AgentContainer.WaitUntilAsync(() => item.Status == FileTransferStatus.Successful), item.Status + " " + item.Message);
            Assert.Equal(content, await System.IO.File.ReadAllBytesAsync(destination));
            Directory.Delete(Path.GetDirectoryName(destination)!, true);
        }
    }

    [Fact]
    public async Task MonitoredFiles_AreListedWithTheirCloudFileAndVersions_OrLocalOnly()
    {
        var path = _mail.Write("Outlook.pst", Content(5_000, 7));
        Assert.True((await _mail.Service.AddMonitoredEmailFilesAsync(_mail.Request(path))).Data);
        var file = await FileAsync(path);
        await BackupAsync(file.Id);
        Assert.Equal(1, await CloudVersionCountAsync(path));
        // Lists monitored files with the local instance always included, and the cloud file and
        // its versions only when cloud is true.
        async Task<List<FileTransferItem>> ListedAsync(bool cloud) => (await _mail.Service.GetMonitoredEmailFilesAsync(_mail.Service.Context.MessageFactory.CreateServiceRequest(this,
            new FileTransferItemInformationOptions { IncludeLocalFileInstance = true, IncludeCloudFileInstance = cloud, IncludeCloudFileVersions = cloud }))).Data.ToList();

        var localOnly = await ListedAsync(cloud: false);

        Assert.NotEmpty(localOnly);
        // Without the cloud options, CloudFile stays null.
        Assert.All(localOnly, item => Assert.True(item.File.Path == path && item.CloudFile == null));
        var withCloud = await ListedAsync(cloud: true);
        var cloudId = (await FileAsync(path)).CloudId;
        // Each item is compared as one tuple: path, the cloud id stored on the local row, and one
        // version after the single backup; a null Versions counts as 0 and fails.
        Assert.All(withCloud, item => Assert.Equal((path, cloudId, 1), (item.File.Path, (long?)item.CloudFile.Id, item.CloudFile.Versions?.Count() ?? 0)));
    }
}
