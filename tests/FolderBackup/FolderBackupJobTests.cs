/*
 * Integration tests that drive folder backup through a fully started agent container. They check
 * the results against the cloud server's file listing, the agent's database and the disk.
 * FolderBackupAgent.InitializeAsync builds a fresh agent for each test in a set order: empty,
 * migrated and seeded database; sign-in; an active installation; runtime status flags; then the
 * version management, download, upload and folder backup services. Tests write random-content
 * files under Root, add Root as a monitored folder, then poll CloudFilesAsync until a predicate
 * over path → (length, versions) holds. Reinstall tests call StopAgentAsync and InitializeAsync
 * again within one test, so a second agent meets the cloud state the first one left, and records
 * they create in the cloud are deleted afterwards.
 */
using Autofac;
using Sytetor.Backup.Desktop.APIService.Models.Installation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.DataAccess.DatabaseContext;
using Sytetor.Backup.Desktop.DataAccess.Migrations;
using Sytetor.Backup.Desktop.FolderBackup.V2;
using Sytetor.Backup.Desktop.Interoperability.Base.Audit;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Services;
using Sytetor.Backup.Desktop.Synchronization.Configurations;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.ManagedFileSystemEntry;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Installation.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Installation.Service;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using Sytetor.Backup.Desktop.Tests.DataAccess;
using Sytetor.Backup.Desktop.Tests.Share;
using Xunit;
using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;

namespace Sytetor.Backup.Desktop.Tests.FolderBackup;

/// <summary>
/// Folder backup as the agent joins it (StartupContainer): the agent's database brought up to date,
/// an active installation, signed in to the cloud stand-in, the application running, and the upload
/// and folder backup services started as the application manager starts them.
/// </summary>
[Collection(CoreCollection.Name)]
public abstract class FolderBackupAgent : IAsyncLifetime
{
    /// <summary>
    /// xUnit makes a new instance per test, so each test gets its own temporary root, deleted in
    /// DisposeAsync. Being readonly and set only here, it stays the same across a second
    /// InitializeAsync in the reinstall tests, which is what lets the new agent find the cloud
    /// folder at the same path.
    /// </summary>
    protected readonly string Root = Directory.CreateTempSubdirectory("folder-backup-").FullName;
    /// <summary>
    /// Agent and Service are assigned only in InitializeAsync, so no member that uses them may run
    /// before it.
    /// </summary>
    protected StartupContainer Agent = null!;
    protected IFolderBackupService Service = null!;

    public async Task InitializeAsync()
    {
        // Every test starts from empty agent databases. The reinstall tests rely on this when they
        // call InitializeAsync a second time to act as a fresh installation.
        CoreContainer.DeleteDatabases();
        // Parts of 1 MB, so a file of a few MB is sent in several parts.
        Agent = new StartupContainer(builder => builder.RegisterInstance(new SynchronizationConfiguration { PartLength = 1 << 20 }).As<ISynchronizationConfiguration>());
        // The context is used only for setup and disposed before the services start. The folder of
        // the database file is created first so that the migration has a place to create the file.
        await using (var database = Agent.Resolve<DefaultDbContext>())
        {
            Directory.CreateDirectory(Path.GetDirectoryName(database.PhysicalDatabaseFilePath)!);
            await database.Database.MigrateAsync();
            await InitialDataSeeder.SeedLookup(database);
        }
        // Logging done through the static central logger goes to the same logger factory as the
        // container's services.
        IRuntimeInfo.SetCentralLoggerS(Agent.Resolve<ILoggerFactory>().CreateLogger("Central"));
        // Signing in comes before the installation is set, as the installation is reported to the
        // cloud. CloudFilesAsync later reads CloudServiceToken from the runtime for its own HTTP
        // calls.
        await CloudHost.SignInAsync(Agent.Container);
        var runtime = Agent.Resolve<IRuntimeInfo>();
        // The installation is made as the installation route makes it: reported to the cloud, stored and active.
        var installations = Agent.Resolve<IInstallationService>();
        (await installations.SetActiveInstallationAsync(installations.Context.MessageFactory.CreateServiceRequest(this, new Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.Installation { User = CloudStandIn.User, LocalUserName = Environment.UserName, Platform = runtime.CurrentPlatform })))
            .ThrowIfFailedOrNot(true, "no installation");
        // Online and Ok are set before any service starts, so the services begin with the cloud
        // reachable and within quota.
        runtime.CloudServiceStatus = CloudServiceStatus.Online;
        runtime.QuotaStatus = CloudServiceQuotaStatus.Ok;
        // The state the application manager leaves for a signed-in, licensed installation with its
        // cloud configuration (the licence check itself stays in force; the test begins behind it).
        var state = (RuntimeInfo)runtime;
        // The cast to the concrete RuntimeInfo throws InvalidCastException if the container
        // resolves IRuntimeInfo to another type.
        state.AuthenticationStatus = CloudServiceAuthenticationStatus.Authenticated;
        state.HasCloudConfiguration = state.HasValidLicense = true;
        // 1L << 30 is 1,073,741,824 bytes, far above the largest file the tests write (3,145,735
        // bytes), so no test file is over the limit.
        state.MonitorableFileMaxSize = 1L << 30;
        // The callback returns true at once, so the change to Running goes ahead without any
        // further check.
        await runtime.Application.ChangeStatusAsync(new ApplicationStatusChangeRequest { NewStatus = ApplicationStatus.Running }, () => Task.FromResult(true));
        // Version management is initialised, then started, before the transfer services.
        var versions = Agent.Resolve<IVersionManagementModule>();
        await versions.InitializeAsync(this);
        await versions.StartAsync(this);
        // Downloads are started and resumed for the restore and reinstall tests, which bring
        // content back from the cloud.
        var downloads = Agent.Resolve<IFileDownloadService>();
        await downloads.StartAsync(downloads.Context.MessageFactory.CreateServiceRequest(this));
        await downloads.ResumeAsync(downloads.Context.MessageFactory.CreateServiceRequest(this));
        // Uploads run before folder backup starts, so changes the folder backup service sees can
        // be sent right away.
        var uploads = Agent.Resolve<IFileUploadService>();
        await uploads.StartAsync(uploads.Context.MessageFactory.CreateServiceRequest(this));
        await uploads.ResumeAsync(uploads.Context.MessageFactory.CreateServiceRequest(this));
        // The folder backup service starts last, once everything it hands work to is running.
        Service = Agent.Resolve<IFolderBackupService>();
        await Service.StartAsync(Service.Context.MessageFactory.CreateServiceRequest(this));
    }

    /// <summary>
    /// The temporary root is deleted only after the services are stopped. The delete is recursive,
    /// so anything the tests wrote under it goes too.
    /// </summary>
    public async Task DisposeAsync()
    {
        await StopAgentAsync();
        Directory.Delete(Root, true);
    }

    /// <summary>Stops the services the test started, so none of their work reaches the next agent's database.</summary>
    protected async Task StopAgentAsync()
    {
        // Services are stopped in the reverse of the order they were started: folder backup first,
        // so it queues no new uploads, then uploads, then downloads.
        await Service.StopAsync(Service.Context.MessageFactory.CreateServiceRequest(this));
        var uploads = Agent.Resolve<IFileUploadService>();
        await uploads.StopAsync(uploads.Context.MessageFactory.CreateServiceRequest(this));
        var downloads = Agent.Resolve<IFileDownloadService>();
        await downloads.StopAsync(downloads.Context.MessageFactory.CreateServiceRequest(this));
        // Installations are deleted on the cloud side while the container still exists, since the
        // call needs it, and before the container is disposed.
        await CloudHost.DeleteInstallationsAsync(Agent.Container);
        // Agent is disposed but not cleared, so after this call InitializeAsync must run again
        // before Agent or Service is used, as the reinstall tests do.
        Agent.Dispose();
    }

    /// <summary>
    /// Overwrites or creates the file under Root, making any missing parent folders (for
    /// "sub/deeper/c.txt", both sub and sub/deeper). Random(seed) fills the content, so the same
    /// seed and length give the same bytes within a run; tests pass seed 1 with a new length to
    /// give a file new content.
    /// </summary>
    protected void Write(string relativePath, int length, int seed = 0)
    {
        var path = Path.Join(Root, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var bytes = new byte[length];
        new Random(seed).NextBytes(bytes);
        System.IO.File.WriteAllBytes(path, bytes);
    }

    /// <summary>
    /// Wraps data in a service request from the folder backup service's factory, with this test as
    /// the sender.
    /// </summary>
    protected IServiceRequest<T> Request<T>(T data) => Service.Context.MessageFactory.CreateServiceRequest(this, data);

    /// <summary>
    /// The folder name is the last path segment, so adding Root names it after the temporary
    /// folder, and an empty path gives an empty name. The folder is added as a manual action by the
    /// local user.
    /// </summary>
    protected async Task<IServiceResponse<Folder>> AddAsync(string path)
        => await Service.AddAsync(Request(Service.Context.ObjectFactory.CreateAddFolderRequest(path, Path.GetFileName(path), AssetOrigin.LocalUser, false, null!, false, ActivityFireType.Manual)));

    /// <summary>
    /// The files the cloud stand-in holds with uploaded content (path: length and number of versions),
    /// waiting until <paramref name="done"/> holds and the folders' synchronisation has ended, or 60 s pass (then the agent's warnings and errors are printed).
    /// </summary>
    protected async Task<Dictionary<string, (long Length, int Versions)>> CloudFilesAsync(Func<Dictionary<string, (long Length, int Versions)>, bool> done)
    {
        // The token read from the runtime is the one the sign-in left, so the listing is read as
        // the same user the agent signs in as.
        using var http = new HttpClient();
        http.DefaultRequestHeaders.Authorization = new("Bearer", Agent.Resolve<IRuntimeInfo>().CloudServiceToken);
        var files = new Dictionary<string, (long, int)>();
        // At most 300 rounds of 200 ms, about 60 s plus request time. The condition is checked
        // before each round, so if done already holds for an empty dictionary and no root folder
        // has a status, the method returns an empty result without any request. RootFoldersAsync
        // is called only once done holds, because && short-circuits.
        for (var i = 0; i < 300 && !(done(files) && (await RootFoldersAsync()).All(folder => folder.Status == null)); i++)
        {
            await Task.Delay(200);
            // Each round re-reads the whole listing and replaces the previous result rather than
            // merging into it.
            var list = System.Text.Json.Nodes.JsonNode.Parse(await http.GetStringAsync($"{CloudStandIn.BaseUrl}/product/v1/files"))!["data"]!.AsArray();
            // Only files with a lastActiveVersion and a path under Root + "/" are kept, so files
            // of other tests in the shared cloud are left out, and so is a sibling folder whose
            // name merely starts with Root's name. The version count takes only versions whose
            // statusId is 2; a file uploaded once reads as (its length, 1).
            files = list.Where(f => f!["lastActiveVersion"] != null && f["path"]?.ToString().StartsWith(Root + "/") == true).ToDictionary(f => (string)f!["path"]!,
                f => ((long)f!["length"]!, f["versions"]!.AsArray().Count(v => (int?)v!["statusId"] == 2)));
        }
        // On time-out the last listing is still returned, so the caller's assertion shows the
        // actual state next to the printed warnings and errors.
        if (!done(files)) Console.Error.WriteLine(string.Join("\n", Agent.Log.Where(line => line.StartsWith("Warning") || line.StartsWith("Error"))));
        return files;
    }

    /// <summary>
    /// AssetOriginFilter.Any lists roots of every origin. CloudFilesAsync waits for each of their
    /// Status values to be null.
    /// </summary>
    protected async Task<IEnumerable<MonitoredFolder>> RootFoldersAsync()
        => (await Service.GetRootFoldersAsync(Request(Service.Context.MessageFactory.CreateRootFoldersQuery(AssetOriginFilter.Any)))).Data;
}

[Collection(CoreCollection.Name)]
public class FolderBackupJobTests : FolderBackupAgent
{
    [Fact]
    public async Task AddedFolder_ItsNestedFilesAreUploadedAndListedWithTheirSizes()
    {
        // One file at each of three depths, so the recursive scan is covered as well as the
        // multi-part upload.
        Write("a.txt", 5);
        Write("sub/b.dat", 10);
        Write("sub/deeper/c.txt", 3 * 1024 * 1024 + 7); // past the single-part limit: sent in parts

        var added = await AddAsync(Root);

        Assert.True(added.IsSuccessful, added.Exception?.ToString());
        // Each file is expected once with its exact length and one version; the dictionary
        // equality fails on any extra file under Root.
        var cloud = await CloudFilesAsync(f => f.Count == 3);
        Assert.Equal(new Dictionary<string, (long, int)> { [Path.Join(Root, "a.txt")] = (5, 1), [Path.Join(Root, "sub/b.dat")] = (10, 1), [Path.Join(Root, "sub/deeper/c.txt")] = (3 * 1024 * 1024 + 7, 1) }, cloud);
    }

    [Fact]
    public async Task ChangedFile_IsUploadedAsANewVersion_AndItsNewLengthIsStored()
    {
        Write("a.txt", 5);
        // The wait for one cloud file makes sure the first version is in before the change.
        await AddAsync(Root);
        await CloudFilesAsync(f => f.Count == 1);

        Write("a.txt", 8, seed: 1);
        // The modification time is set a minute ahead so it is certainly later than the one
        // recorded at the first upload.
        System.IO.File.SetLastWriteTime(Path.Join(Root, "a.txt"), DateTime.Now.AddMinutes(1));

        var cloud = await CloudFilesAsync(f => f.GetValueOrDefault(Path.Join(Root, "a.txt")).Versions == 2);
        Assert.Equal(2, cloud[Path.Join(Root, "a.txt")].Versions);
        // The local record's length is checked separately, as it is written only after the
        // upload's result is handled. It is polled up to 50 times at 200 ms intervals.
        var files = Agent.Resolve<IDataEntityRepository<File, long>>();
        async Task<long?> StoredLengthAsync() => (await files.FirstOrDefaultAsync(f => f.Path == Path.Join(Root, "a.txt")))?.Length;
        for (var i = 0; i < 50 && await StoredLengthAsync() != 8; i++) await Task.Delay(200); // stored once the upload's result is handled
        Assert.Equal(8, await StoredLengthAsync());
    }

    [Fact]
    public async Task FileCreatedInAWatchedFolder_IsUploadedAndListed()
    {
        Write("a.txt", 5);
        await AddAsync(Root);
        await CloudFilesAsync(f => f.Count == 1);

        // No call tells the service about b.txt; only the watch on the folder can pick it up.
        Write("b.txt", 9);

        var cloud = await CloudFilesAsync(f => f.ContainsKey(Path.Join(Root, "b.txt")));
        Assert.Equal((9, 1), cloud[Path.Join(Root, "b.txt")]);
    }

    [Fact]
    public async Task FolderCreatedInAWatchedFolder_BelongsToItsMonitoredRoot()
    {
        var added = await AddAsync(Root);
        // The predicate always holds, so this call waits only until the first synchronisation of
        // the roots has ended.
        await CloudFilesAsync(_ => true);

        Directory.CreateDirectory(Path.Join(Root, "new"));

        var folders = Agent.Resolve<IDataEntityRepository<Folder, long>>();
        Folder? created = null;
        // The delay sits in the loop's step, so it follows each failed lookup and the query runs
        // at once the first time.
        for (var i = 0; i < 50 && created == null; i++, await Task.Delay(200)) created = await folders.FirstOrDefaultAsync(f => f.Path == Path.Join(Root, "new"));
        // The new folder is tied to the added root and marked as a child, and the next assertion
        // shows it is not promoted to a root of its own.
        Assert.Equal((added.Data.Id, ManagedFileSystemEntryType.MonitoredChild), (created!.MonitoredFolderId, created.ManagedType));
        Assert.DoesNotContain(await RootFoldersAsync(), folder => folder.Path == created.Path);
    }

    [Fact]
    public async Task ExcludedSubFolder_ItsChangedFilesAreNotUploaded()
    {
        Write("keep/a.txt", 5);
        Write("skip/b.txt", 10);
        var added = await AddAsync(Root);
        await CloudFilesAsync(f => f.Count == 2);
        // The folder record for skip is read from the database, where the first synchronisation
        // stored it, to get the id the exclusion needs.
        var skip = await Agent.Resolve<IDataEntityRepository<Folder, long>>().FirstOrDefaultAsync(f => f.Path == Path.Join(Root, "skip"));

        var excluded = await Service.AddFolderToExclusion(Request(skip!.Id));
        // Both files get new content and lengths after the exclusion; only keep/a.txt should gain
        // a version.
        Write("skip/b.txt", 11, seed: 1);
        Write("keep/a.txt", 6, seed: 1);

        Assert.True(excluded.Data);
        Assert.False((await Service.AddFolderToExclusion(Request(added.Data.Id))).Data); // a monitored root is not excluded
        // The wait is on keep's second version; skip's count of one is read from the same listing.
        var cloud = await CloudFilesAsync(f => f.GetValueOrDefault(Path.Join(Root, "keep/a.txt")).Versions == 2);
        Assert.Equal(2, cloud[Path.Join(Root, "keep/a.txt")].Versions);
        Assert.Equal(1, cloud[Path.Join(Root, "skip/b.txt")].Versions);
        // Only skip is listed as excluded: the refused root and the untouched keep folder are not.
        Assert.Equal([skip.Path], (await Service.GetExcludedFoldersAsync(Service.Context.MessageFactory.CreateServiceRequest(this))).Data.Select(folder => folder.Path)); // not the root nor keep
    }

    [Fact]
    public async Task FolderHoldingAFileOfAnExcludedExtension_ItsOtherFilesAndSubFoldersAreUploaded()
    {
        Write("report.md", 21);
        // Only scratch.tmp is filtered out; the Count == 2 wait and the equality show its folder's
        // other file and subfolder still go up.
        Write("scratch.tmp", 4); // in the default policy's extension filter
        Write("photos/cat.dat", 70_000);

        await AddAsync(Root);

        var cloud = await CloudFilesAsync(f => f.Count == 2);
        Assert.Equal(new Dictionary<string, (long, int)> { [Path.Join(Root, "report.md")] = (21, 1), [Path.Join(Root, "photos/cat.dat")] = (70_000, 1) }, cloud);
    }

    [Fact]
    public async Task Synchronization_StartStatusAndHistory_ReportTheUploads()
    {
        var uploads = Agent.Resolve<IFileUploadService>();
        Write("a.txt", 5);

        await AddAsync(Root);
        await CloudFilesAsync(f => f.Count == 1);

        // StartAsync on the upload service InitializeAsync already started still reports true and
        // leaves the service Running.
        Assert.True((await uploads.StartAsync(uploads.Context.MessageFactory.CreateServiceRequest(this))).Data);
        Assert.Equal("Running", uploads.Status.ToString());
        var history = (await uploads.GetSynchronizationListAsync()).Data.ToList();
        Assert.Contains(history, item => item.Path == Path.Join(Root, "a.txt") && item.IsSuccessful);
    }

    [Fact]
    public async Task InstantStatus_OfASyncedFileIsSynched_OfAPathOutsideEveryWatchedFolderNotMonitored()
    {
        Write("a.txt", 5);
        var shell = Agent.Resolve<IShellService>();
        // Shell extensions are enabled in the client policy before any status query.
        shell.Context.Configuration.ClientPolicy.ShellExtensionsEnabled = true;
        async Task<FilesystemEntryInstantSyncStatus> StatusAsync(string path) => (await shell.GetInstantSyncStatusAsync(shell.Context.MessageFactory.CreateServiceRequest(this, path))).Data;
        // Before any folder is added, even a file that exists reads as not monitored.
        Assert.Equal(FilesystemEntryInstantSyncStatus.NotMonitored, await StatusAsync(Path.Join(Root, "a.txt"))); // no folder is watched yet

        await AddAsync(Root);
        await CloudFilesAsync(f => f.Count == 1);

        Assert.Equal(FilesystemEntryInstantSyncStatus.Synched, await StatusAsync(Path.Join(Root, "a.txt")));
        // Root was made with CreateTempSubdirectory, so the temporary path is Root's parent; a
        // parent of a watched folder is still reported as not monitored.
        Assert.Equal(FilesystemEntryInstantSyncStatus.NotMonitored, await StatusAsync(Path.GetTempPath()));
    }

    [Fact]
    public async Task UploadedFile_ItsStoredVersionIsListed_AsUploadVerificationReadsIt()
    {
        Write("a.txt", 5);
        await AddAsync(Root);
        await CloudFilesAsync(f => f.Count == 1);
        // The local file record supplies the id the file service asks for.
        var file = await Agent.Resolve<IDataEntityRepository<File, long>>().FirstOrDefaultAsync(f => f.Path == Path.Join(Root, "a.txt"));
        var files = Agent.Resolve<IFileService>();

        var versions = (await files.GetVersionsAsync(files.Context.MessageFactory.CreateServiceRequest(this, file!.Id))).Data;

        // One upload gives exactly one stored version, numbered 1.
        Assert.Equal(1, Assert.Single(versions).VersionNumber);
    }

    [Fact]
    public async Task MonitoredEntries_AreFoundUnderAnAddedFolderOnly()
    {
        Write("a.txt", 5);
        // A second temporary folder with a file in it, never added, serves as the unwatched case.
        var other = Directory.CreateTempSubdirectory("folder-unwatched-").FullName;
        System.IO.File.WriteAllText(Path.Join(other, "b.txt"), "b");
        await AddAsync(Root);
        await CloudFilesAsync(f => f.Count == 1);
        var discovery = Agent.Resolve<IFileSystemDiscoveryService>();
        async Task<bool> MonitoredAsync(string path) => (await discovery.HasMonitoredFileSystemEntriesAsync(discovery.Context.MessageFactory.CreateServiceRequest(this,
            discovery.Context.ObjectFactory.CreateFileSystemEntryReference(path, discovery.Context.Runtime.CurrentPlatform)))).Data;

        Assert.True(await MonitoredAsync(Root));
        Assert.False(await MonitoredAsync(other));
        // The unwatched folder is deleted here because DisposeAsync removes only Root.
        Directory.Delete(other, true);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)] // kept in the cloud, still gone locally
    public async Task DeletedFolder_IsGoneLocallyAndInTheCloud(bool removeFromCloud)
    {
        var added = await AddAsync(Root);
        // The predicate always holds, so this waits only for the first synchronisation, after
        // which the folder has a CloudId.
        await CloudFilesAsync(_ => true); // its first synchronisation has ended

        var removed = await Service.RemoveAsync(Request(Service.Context.ObjectFactory.CreateRemoveFolderRequest(added.Data.Id, false, removeFromCloud)));

        Assert.True(removed.Data);
        Assert.DoesNotContain(await RootFoldersAsync(), folder => folder.Id == added.Data.Id);
        // The record can still be read after removal, with DeletedAt set, so removal marks the
        // folder rather than erasing its row.
        Assert.NotNull((await Agent.Resolve<IDataEntityRepository<Folder, long>>().GetAsync(added.Data.Id)).DeletedAt);
        // The cloud marks the folder deleted only when removeFromCloud is true; otherwise it stays
        // live there.
        Assert.Equal(removeFromCloud, (await Agent.Resolve<IFolderApiClient>().GetCloudFolderAsync(added.Data, added.Data.CloudId!.Value)).DeletedAt != null);
    }

    [Fact]
    public async Task SoftDeletedFolder_AddedTwiceAtOnce_IsGivenBackLiveToBothCallers()
    {
        var added = await AddAsync(Root);
        await CloudFilesAsync(_ => true); // its first synchronisation has ended
        var folders = Agent.Resolve<IDataEntityRepository<Folder, long>>();
        var stored = await folders.GetAsync(added.Data.Id);
        // Setting DeletedAt by hand marks the stored folder as deleted without going through the
        // service.
        stored.DeletedAt = DateTime.Now;
        await folders.UpdateAsync(stored);
        // Two separate reads give two folder objects for the same row, so the two adds below do
        // not share one instance.
        var (first, second) = (await folders.GetAsync(added.Data.Id), await folders.GetAsync(added.Data.Id));
        var manager = Agent.Resolve<IFolderManagerV2>();

        // Both adds run at once against the same soft-deleted row.
        var both = await Task.WhenAll(manager.AddAsync(first), manager.AddAsync(second));

        // Each caller must get the original id back with DeletedAt cleared, not a new row and not
        // null.
        Assert.All(both, folder => Assert.Equal((added.Data.Id, (DateTime?)null), (folder?.Id, folder?.DeletedAt)));
    }

    [Fact]
    public async Task RenamedFolder_ItsFilesGetTheNewPath_AndAPathHoldingItsOldPathFurtherIn_IsKept()
    {
        Write("x/a.txt", 5);
        await AddAsync(Root);
        await CloudFilesAsync(f => f.Count == 1);
        var folders = Agent.Resolve<IDataEntityRepository<Folder, long>>();
        // This folder's path holds Root/x/b after a "/copy" prefix, so the old path Root/x appears
        // in it but not at its start. Replacing the old path wherever it occurs would change it.
        var elsewhere = await folders.CreateAsync(new Folder { Name = "b", Path = "/copy" + Path.Join(Root, "x/b") });
        var files = Agent.Resolve<IDataEntityRepository<File, long>>();

        Directory.Move(Path.Join(Root, "x"), Path.Join(Root, "z"));

        File? moved = null;
        // The file record is looked for under the new path, polled up to 50 times after the move.
        for (var i = 0; i < 50 && moved == null; i++, await Task.Delay(200)) moved = await files.FirstOrDefaultAsync(f => f.Path == Path.Join(Root, "z/a.txt"));
        Assert.NotNull(moved);
        // The unrelated folder whose path only contains the old path further in keeps its path
        // unchanged.
        Assert.Equal("/copy" + Path.Join(Root, "x/b"), (await folders.GetAsync(elsewhere.Id)).Path);
    }

    [Fact]
    public async Task ReactivatedFolder_ReadFreshFromTheStore_IsEnsured()
    {
        var added = await AddAsync(Root);
        await CloudFilesAsync(_ => true); // its first synchronisation has ended
        // The folder is read fresh from the repository, not taken from the add response, before
        // reactivation.
        var stored = await Agent.Resolve<IDataEntityRepository<Folder, long>>().GetAsync(added.Data.Id);

        var reactivated = await Agent.Resolve<IFolderManagerV2>().ReactivateAsync(stored, false);

        Assert.True(reactivated.IsEnsured);
    }

    [Fact]
    public async Task LastModifyDates_AreSynced_WhenAMonitoredFolderIsNoLongerStored()
    {
        var added = await AddAsync(Root);
        await CloudFilesAsync(_ => true); // its first synchronisation has ended
        // The root's row is deleted outright from the repository while the service still monitors
        // it.
        await Agent.Resolve<IDataEntityRepository<Folder, long>>().DeleteAsync(added.Data.Id);

        // The date sync still reports success when a monitored folder's record is gone.
        Assert.True((await Service.SyncMonitoredFolderLastModifyDates(Service.Context.MessageFactory.CreateServiceRequest(this))).Data);
    }

    [Fact]
    public async Task Repair_UploadsAFileThatNoChangeEventSaw_AndAnUnknownFolderIsRefused()
    {
        Write("a.txt", 5);
        var added = await AddAsync(Root);
        await CloudFilesAsync(f => f.Count == 1);
        // The folder backup service alone is stopped; uploads keep running.
        await Service.StopAsync(Service.Context.MessageFactory.CreateServiceRequest(this));
        Write("b.txt", 9);
        // Waits up to 10 s for the log line showing the stopped service dropped b.txt's event. The
        // loop ends after 50 tries either way, so the test goes on even if the line never appears.
        for (var i = 0; i < 50 && !Agent.Log.Any(line => line.Contains("change ignored") && line.Contains("b.txt")); i++) await Task.Delay(200); // the stopped service drops its change event
        await Service.StartAsync(Service.Context.MessageFactory.CreateServiceRequest(this));

        // Regular is what the repair route asks for when the request names no type.
        var repaired = await Service.StartCustomSynchronizationAsync(Request(new SynchronizationRequest { MonitoredFolderId = added.Data.Id, Reason = SyncReason.Regular }));
        // An id 1000 past the added folder's is used as one no monitored folder has in the fresh
        // database.
        var unknown = await Service.StartCustomSynchronizationAsync(Request(new SynchronizationRequest { MonitoredFolderId = added.Data.Id + 1000, Reason = SyncReason.RepairFolders }));

        Assert.True(repaired.Data, repaired.Exception?.ToString());
        // b.txt reaches the cloud only through the repair, since its change event was dropped.
        var cloud = await CloudFilesAsync(f => f.ContainsKey(Path.Join(Root, "b.txt")));
        Assert.Equal((9, 1), cloud[Path.Join(Root, "b.txt")]);
        Assert.False(unknown.IsSuccessful);
        Assert.Contains("No monitored folder(s) found!", unknown.Exception?.Message);
    }

    [Fact]
    public async Task EmptyFolderName_AndMissingPath_AreRefused()
    {
        // An empty path also gives an empty name, and the add fails outright.
        var empty = await AddAsync(string.Empty);
        var missing = await AddAsync(Path.Join(Root, "missing"));

        Assert.False(empty.IsSuccessful);
        // A missing path does not fail, but the folder it returns has no stored id (0) and no
        // cloud id, and it is not listed among the roots.
        Assert.Equal(0, missing.Data.Id);
        Assert.Null(missing.Data.CloudId);
        Assert.DoesNotContain(await RootFoldersAsync(), folder => folder.Path == Path.Join(Root, "missing"));
    }

    [Fact]
    public async Task RestoredFolder_ItsFilesComeBackFromTheCloud()
    {
        Write("sub/a.txt", 5);
        var added = await AddAsync(Root);
        await CloudFilesAsync(f => f.Count == 1);
        // A separate destination, so the restored copy cannot be mistaken for the original file.
        var destination = Directory.CreateTempSubdirectory("folder-restore-").FullName;

        // A restore date a minute ahead covers the version just uploaded, and Overwrite is set.
        var restored = await Service.InitRestoreAsync(Request(new RestoreFolderRequest { FolderId = added.Data.Id, Destination = destination, RestoreDate = DateTime.Now.AddMinutes(1), Overwrite = true }));

        Assert.True(restored.Data);
        // The restore recreates the root folder by name under the destination: destination/<Root's
        // name>/sub/a.txt.
        var copy = Path.Join(destination, Path.GetFileName(Root), "sub/a.txt");
        var bytes = await System.IO.File.ReadAllBytesAsync(Path.Join(Root, "sub/a.txt"));
        // The download writes into the file itself, so it is read until its content is whole.
        for (var i = 0; i < 100 && !(System.IO.File.Exists(copy) && System.IO.File.ReadAllBytes(copy).SequenceEqual(bytes)); i++) await Task.Delay(200);
        Assert.Equal(bytes, await System.IO.File.ReadAllBytesAsync(copy));
        // The task is listed with the destination it was started with.
        Assert.Contains((await Service.GetRestoreTasksAsync()).Data, task => task.Destination == destination);
        // The destination is removed here, as DisposeAsync deletes only Root.
        Directory.Delete(destination, true);
    }

    [Fact]
    public async Task RestoredFolder_ToADateBetweenTwoVersions_GetsTheFirstVersionBack()
    {
        Write("a.txt", 5);
        var added = await AddAsync(Root);
        await CloudFilesAsync(f => f.Count == 1);
        var first = await System.IO.File.ReadAllBytesAsync(Path.Join(Root, "a.txt"));
        // The 1.1 s pause puts the second version in a later second than this instant, so the
        // restore date falls strictly between the two versions' dates.
        var between = DateTime.UtcNow; // the cloud dates its versions in UTC, to the second
        await Task.Delay(1100);
        Write("a.txt", 8, seed: 1);
        // The modification time is moved ahead, as in the changed-file test, so the rewrite is
        // taken as a change.
        System.IO.File.SetLastWriteTime(Path.Join(Root, "a.txt"), DateTime.Now.AddMinutes(1));
        await CloudFilesAsync(f => f.GetValueOrDefault(Path.Join(Root, "a.txt")).Versions == 2);
        var destination = Directory.CreateTempSubdirectory("folder-restore-").FullName;

        // IgnoreNewFiles is set along with the date between the versions; the copy must hold the
        // first five bytes, not the eight-byte second version.
        var restored = await Service.InitRestoreAsync(Request(new RestoreFolderRequest { FolderId = added.Data.Id, Destination = destination, RestoreDate = between, Overwrite = true, IgnoreNewFiles = true }));

        Assert.True(restored.Data);
        var copy = Path.Join(destination, Path.GetFileName(Root), "a.txt");
        for (var i = 0; i < 100 && !(System.IO.File.Exists(copy) && System.IO.File.ReadAllBytes(copy).SequenceEqual(first)); i++) await Task.Delay(200);
        Assert.Equal(first, await System.IO.File.ReadAllBytesAsync(copy));
        Directory.Delete(destination, true);
    }

    [Fact]
    public async Task RestoredFolder_WhoseFilesAreAllInPlace_IsStoredAsCompleted()
    {
        Write("sub/a.txt", 5);
        var added = await AddAsync(Root);
        await CloudFilesAsync(f => f.Count == 1);

        // Restored in place without overwriting: the file is there already, so nothing is downloaded.
        var restored = await Service.InitRestoreAsync(Request(new RestoreFolderRequest { FolderId = added.Data.Id, RestoreDate = DateTime.Now.AddMinutes(1) }));

        Assert.True(restored.Data);
        RestoreTask? task = null;
        // The task is matched by RootPath, since no destination was given, and polled until it is
        // completed.
        for (var i = 0; i < 50 && task?.IsCompleted != true; i++, await Task.Delay(200)) task = (await Service.GetRestoreTasksAsync()).Data.SingleOrDefault(t => t.RootPath == Root);
        Assert.True(task?.IsCompleted);
    }

    /// <summary>The folder the user picks from GET installations/folders (Root), sent back with the reinstall option as POST installations maps it.</summary>
    private async Task<IReinstallService> PickRootForReinstallAsync()
    {
        // Lists the folders the cloud holds for the user and keeps only Root. The list is mapped
        // to installation folder entries and into a Reinstall request, then into an Installation
        // that is set active, which throws unless that succeeds. It must run after the new agent's
        // InitializeAsync so that it acts on the second installation.
        var reinstall = Agent.Resolve<IReinstallService>();
        var inCloud = (await reinstall.GetFoldersExistInTheCloudAsync(Service.Context.MessageFactory.CreateServiceRequest(this))).Data;
        var installations = Agent.Resolve<IInstallationService>();
        var mapper = installations.Context.Mapper;
        var picked = new InstallationRequestDto { InstallationType = InstallationType.Reinstall, Folders = mapper.Map<IEnumerable<InstallationFolderDto>>(inCloud.Where(folder => folder.Path == Root)) };
        (await installations.SetActiveInstallationAsync(Request(mapper.Map<Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.Installation>(picked))))
            .ThrowIfFailedOrNot(true, "not set");
        // The reinstall service is returned for the caller to start the reinstall and read its
        // tasks.
        return reinstall;
    }

    /// <summary>Creates a record straight in the cloud stand-in's backup API and gives back its id.</summary>
    private static async Task<long> CreateInCloudAsync(HttpClient http, string route, System.Text.Json.Nodes.JsonObject body)
        => (long)System.Text.Json.Nodes.JsonNode.Parse(await (await http.PostAsync($"{CloudStandIn.BaseUrl}/product/v1/{route}", new StringContent(body.ToJsonString(), System.Text.Encoding.UTF8, "application/json"))).Content.ReadAsStringAsync())!["data"]!["id"]!;

    [Fact]
    public async Task Reinstall_OnANewInstallation_TheCloudFolderAndItsFilesComeBack()
    {
        // The file sits in a subfolder so that the reinstall has to recreate a folder as well as
        // the file.
        Write("sub/a.txt", 5);
        await AddAsync(Root);
        await CloudFilesAsync(f => f.Count == 1);
        var file = Path.Join(Root, "sub/a.txt");
        var bytes = await System.IO.File.ReadAllBytesAsync(file);
        // The agent installed anew: its database empty, the folder's content gone from the disk.
        await StopAgentAsync();
        Directory.Delete(Path.Join(Root, "sub"), true);
        await InitializeAsync();
        var reinstall = await PickRootForReinstallAsync();

        // The reinstall is started on the installation the picked folder was set on.
        var result = await reinstall.ReinstallAsync(true);

        Assert.True(result.Data);
        // Up to 100 polls of 200 ms until the file is back with its original bytes.
        for (var i = 0; i < 100 && !(System.IO.File.Exists(file) && System.IO.File.ReadAllBytes(file).SequenceEqual(bytes)); i++) await Task.Delay(200);
        Assert.Equal(bytes, await System.IO.File.ReadAllBytesAsync(file));
        ReinstallTaskResponse task = null!;
        // Assert.Single runs inside the loop, so the test fails at once if the list is not exactly
        // one task, rather than waiting for one.
        for (var i = 0; i < 50 && task?.DownloadedFileCount != 1; i++, await Task.Delay(200)) task = Assert.Single((await reinstall.GetReinstallTasksAsync()).Data);
        // One file expected in total and one downloaded, for the Root folder.
        Assert.Equal((Root, 1L, 1L), (task.Folder.Path, task.DownloadedFileCount, task.TotalFileCount));
    }

    [Fact]
    public async Task Reinstall_AFileWhoseCloudVersionCannotBeDownloaded_IsGivenUpAndTheLocalCopyKept()
    {
        var added = await AddAsync(Root);
        await CloudFilesAsync(_ => true); // its first synchronisation has ended
        using var http = new HttpClient();
        // Records are created straight through the cloud API with the agent's token, as the same
        // user.
        http.DefaultRequestHeaders.Authorization = new("Bearer", Agent.Resolve<IRuntimeInfo>().CloudServiceToken);
        // The cloud lists a file whose only version has no content to download.
        var id = await CreateInCloudAsync(http, "files", new() { ["name"] = "a.txt", ["path"] = Path.Join(Root, "a.txt"), ["folderId"] = added.Data.CloudId, ["length"] = 5 });
        // The one version of the created file has statusId 2 but no content is ever sent for it.
        await CreateInCloudAsync(http, "versions", new() { ["fileId"] = id, ["statusId"] = 2 });
        await StopAgentAsync();
        // The local a.txt, 7 bytes, is written while no agent runs, so no change event uploads it
        // before the reinstall.
        Write("a.txt", 7);
        var bytes = await System.IO.File.ReadAllBytesAsync(Path.Join(Root, "a.txt"));
        await InitializeAsync();
        var reinstall = await PickRootForReinstallAsync();

        Assert.True((await reinstall.ReinstallAsync(true)).Data);

        ReinstallTaskResponse? task = null;
        // Up to 300 polls of 200 ms, about 60 s, until the task reaches Completed.
        for (var i = 0; i < 300 && task?.Stage != ReinstallStage.Completed; i++, await Task.Delay(200)) task = (await reinstall.GetReinstallTasksAsync()).Data.SingleOrDefault();
        Assert.Equal(ReinstallStage.Completed, task?.Stage);
        // The local copy must keep its own 7 bytes after the failed download.
        Assert.Equal(bytes, await System.IO.File.ReadAllBytesAsync(Path.Join(Root, "a.txt"))); // set aside for the download, then put back
        // The created cloud file is removed, as the cloud is shared with other tests.
        await http.DeleteAsync($"{CloudStandIn.BaseUrl}/product/v1/files/{id}");
    }

    [Fact]
    public async Task ReinstallTasks_OfAPickedFolderTheCloudDoesNotHold_AreListedWithNoCloudFiles()
    {
        var path = Path.Join(Root, "gone");
        // The folder to reinstall is put straight on the runtime and never created on the disk or
        // in the cloud.
        Agent.Resolve<IRuntimeInfo>().ReInstallFolders = [new Folder { Name = "gone", Path = path }];
        var reinstall = Agent.Resolve<IReinstallService>();

        // Called with no argument, unlike the reinstall tests that pass true.
        Assert.True((await reinstall.ReinstallAsync()).Data);

        // The picked folder still gets a task, with a total of zero files.
        Assert.Equal(0, Assert.Single((await reinstall.GetReinstallTasksAsync()).Data, task => task.Folder.Path == path).TotalFileCount);
    }

    /// <summary>Out of the policy it is updated in the cloud as a regular folder; in it, with no local profile naming its path, it keeps its cloud path.</summary>
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task Reinstall_ACloudKnownFolder_IsStoredAtItsCloudPathWithItsCloudId(bool inPolicy)
    {
        using var http = new HttpClient();
        http.DefaultRequestHeaders.Authorization = new("Bearer", Agent.Resolve<IRuntimeInfo>().CloudServiceToken);
        var path = Path.Join(Root, "Desktop");
        // The cloud folder carries a known_folder meta with the value Desktop, and its path is
        // under Root.
        var id = await CreateInCloudAsync(http, "folders", new() { ["name"] = "Desktop", ["path"] = path, ["metas"] = new System.Text.Json.Nodes.JsonArray(new System.Text.Json.Nodes.JsonObject { ["key"] = "known_folder", ["value"] = "Desktop" }) });
        // The user's policy id is read so that a folder can be added to that policy.
        var policy = System.Text.Json.Nodes.JsonNode.Parse(await http.GetStringAsync($"{CloudStandIn.BaseUrl}/product/v1/users/me/policy"))!["data"]!["id"]!;
        // DeepClone is needed because a System.Text.Json node can belong to only one parent, and
        // policy is still attached to the parsed response. The id stays 0 when inPolicy is false,
        // and the cleanup uses it only when inPolicy is true.
        var policyFolder = inPolicy ? await CreateInCloudAsync(http, "policies/folders", new() { ["policyId"] = policy.DeepClone(), ["knownFolder"] = new System.Text.Json.Nodes.JsonObject { ["name"] = "Desktop", ["path"] = "Desktop" } }) : 0;
        try
        {
            var result = await Agent.Resolve<IReinstallService>().ReinstallAsync();

            Assert.True(result.Data);
            // No failed cloud PUT may show in the log in either case: out of the policy the folder
            // is updated in the cloud, in it the update is not needed.
            Assert.DoesNotContain(Agent.Log, line => line.Contains("Cloud Error: PUT"));
            // The stored folder is found at the cloud path and carries the cloud folder's id.
            Assert.Equal(id, (await Agent.Resolve<IDataEntityRepository<Folder, long>>().FirstOrDefaultAsync(f => f.Path == path))?.CloudId);
        }
        finally // the stand-in is shared with the other tests
        {
            // Cleanup runs even when an assertion fails, since both records would otherwise stay
            // in the shared cloud for later tests.
            await http.DeleteAsync($"{CloudStandIn.BaseUrl}/product/v1/folders/{id}");
            if (inPolicy) await http.DeleteAsync($"{CloudStandIn.BaseUrl}/product/v1/policies/folders/{policyFolder}");
        }
    }
}
