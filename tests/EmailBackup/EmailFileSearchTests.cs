using Autofac;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;
using Xunit;
using ManagedFileSystemEntryType = Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.ManagedFileSystemEntry.ManagedFileSystemEntryType;

namespace Sytetor.Backup.Desktop.Tests.EmailBackup;

/// <summary>
/// E-mail files found on the disks, added to and removed from monitoring, through the e-mail backup
/// service over the file-system part's search and discovery, as Startup joins them.
/// </summary>
public class EmailFileSearchTests : IAsyncLifetime
{
    // The search looks at the top of every mounted drive; /dev/shm is one that a test may write to.
    private readonly string _prefix = $"/dev/shm/mail-{Guid.NewGuid():N}-";
    private EmailBackupAgent _mail = null!;

    public async Task InitializeAsync() => _mail = await EmailBackupAgent.StartAsync();

    public Task DisposeAsync()
    {
        _mail.Dispose();
        foreach (var path in Directory.GetFiles("/dev/shm", Path.GetFileName(_prefix) + "*"))
            System.IO.File.Delete(path);
        return Task.CompletedTask;
    }

    private async Task<string[]> MonitoredAsync() => (await _mail.Service.GetAvailableEmailFilesAsync(_mail.Service.Context.MessageFactory.CreateServiceRequest(this))).Data
        .Where(file => file.Path.StartsWith(_mail.Folder) && file.ManagedType.HasFlag(ManagedFileSystemEntryType.EmailBackup)).Select(file => file.Path).Order().ToArray();

    [Fact]
    public async Task EmailFilesAdded_AreListedAsMonitored_UntilRemoved()
    {
        string[] mailboxes = [_mail.Write("Outlook.pst", [1, 2, 3]), _mail.Write("Archive.pst", [4, 5])];

        Assert.True((await _mail.Service.AddMonitoredEmailFilesAsync(_mail.Request(mailboxes))).Data);
        Assert.Equal(mailboxes.Order(), await MonitoredAsync());

        Assert.True((await _mail.Service.RemoveMonitoredEmailFilesAsync(_mail.Request(mailboxes))).Data);
        Assert.Empty(await MonitoredAsync());
    }

    [Fact]
    public async Task AFileOutsideThePolicysEmailExtensions_IsRefused()
    {
        var notes = _mail.Write("notes.txt", [1]);

        var added = await _mail.Service.AddMonitoredEmailFilesAsync(_mail.Request(notes));

        Assert.Contains("not type of Email files", added.Exception?.Message);
        Assert.Empty(await MonitoredAsync());
    }

    // FileSystemSearchService.SearchAsync casts every entry that the discovery by path list
    // returns to File, and that discovery (Folder | File) returns each drive's root folder first.
    [Fact]
    public async Task EmailFilesOnTheDisks_AreFoundMarkedMonitoredAndListed()
    {
        ((GlobalConfiguration)_mail.Agent.Resolve<IGlobalConfiguration>()).AccountPolicy =
            new AccountPolicy { AllowEmailBackup = true, EmailBackupMethod = EmailBackupMethod.Automatic, EmailBackupFrequency = TimeSpan.FromHours(24) };
        var mailbox = _prefix + "Outlook.pst";
        var offline = _prefix + "Offline.OST";
        System.IO.File.WriteAllText(mailbox, "mailbox");
        System.IO.File.WriteAllText(offline, "offline");
        System.IO.File.WriteAllText(_prefix + "notes.txt", "notes");
        var service = _mail.Service;
        var request = service.Context.MessageFactory.CreateServiceRequest(this);

        var found = await service.FindEmailFilesAsync(request);
        var listed = await service.GetAvailableEmailFilesAsync(request);

        Assert.True(found.IsSuccessful, found.Exception?.ToString());
        Assert.Equal(new[] { mailbox, offline }.Order(), found.Data.Select(file => file.Path).Where(path => path.StartsWith(_prefix)).Order());
        Assert.True(listed.IsSuccessful, listed.Exception?.ToString());
        var ours = listed.Data.Where(file => file.Path.StartsWith(_prefix)).ToList();
        Assert.Equal(new[] { mailbox, offline }.Order(), ours.Select(file => file.Path).Order());
        Assert.All(ours, file => Assert.True(file.ManagedType.HasFlag(ManagedFileSystemEntryType.EmailBackup)));
    }
}
