/*
 * Checks how the entry manager reads file records from the agent's database and narrows them with
 * path, extension and size filters and the sub-entry flag. The constructor seeds five records
 * under a root folder name that is unique to the instance, so records seeded by other tests never
 * match. IndexedAsync turns a location and optional filters into a discovery request through the
 * context's message and object factories. It resolves a fresh entry manager for each call and
 * returns the matched paths sorted, so each test compares against a fixed array.
 */
using Autofac;
using Sytetor.Backup.Desktop.FileSystem.Component.FileSystemEntryFilterer;
using Sytetor.Backup.Desktop.FileSystem.Component.FileSystemEntryManager;
using Sytetor.Backup.Desktop.FileSystem.Component.PhysicalFileSystemDiscoverer;
using Sytetor.Backup.Desktop.FileSystem.Context;
using Sytetor.Backup.Desktop.FileSystem.Factory;
using Sytetor.Backup.Desktop.Interoperability.Base.Filter;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Filter;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;
using Sytetor.Backup.Desktop.Tests.Share;
using Xunit;
using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;

namespace Sytetor.Backup.Desktop.Tests.FileSystem;

/// <summary>
/// The discovery index (the agent's SQLite database) read through the entry manager, which
/// narrows it with the filterer.
/// </summary>
[Collection(CoreCollection.Name)]
public class FileSystemEntryFiltererTests : IDisposable
{
    private readonly StartupContainer _agent;
    private readonly IContainer _container;
    private readonly IFileSystemContext _context;
    /// <summary>
    /// A new GUID per instance keeps these seeded paths apart from any other test's records in the
    /// database.
    /// </summary>
    private readonly string _index = $"/index-{Guid.NewGuid():N}";

    public FileSystemEntryFiltererTests()
    {
        // The agent's container, as the agent's Startup builds it.
        _agent = new StartupContainer();
        _container = _agent.Container;
        _context = _container.Resolve<IFileSystemContext>();

        // Seeded lengths: a.txt 5 directly under backup, b.DAT 10 and c.txt 20 in nested folders,
        // d.txt 30 under excluded, and e.txt 40 outside backup under other.
        AgentContainer.SeedDatabase(_container, Entry($"{_index}/backup/a.txt", 5), Entry($"{_index}/backup/sub/b.DAT", 10), Entry($"{_index}/backup/sub/deeper/c.txt", 20),
            Entry($"{_index}/backup/excluded/d.txt", 30), Entry($"{_index}/other/e.txt", 40));
    }

    public void Dispose() => _agent.Dispose();

    /// <summary>
    /// Builds a monitored, local-only, unsynched file record whose Name and Extension come from the
    /// path, so "sub/b.DAT" gives "b.DAT" and ".DAT"; the cloud service tests reuse it.
    /// </summary>
    internal static File Entry(string path, long length) => new()
    {
        Path = path, Name = Path.GetFileName(path), Extension = Path.GetExtension(path), Length = length, CreatedAt = DateTime.Now,
        Type = Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.FileSystemEntry.FileSystemEntryType.File,
        ManagedType = Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.ManagedFileSystemEntry.ManagedFileSystemEntryType.MonitoredChild,
        MonitoringStatus = Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.ManagedFileSystemEntry.ManagedFileSystemEntryMonitoringStatus.Monitored,
        PersistencyStatus = Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.ManagedFileSystemEntry.ManagedFileSystemEntryPersistencyStatus.LocalOnly,
        SynchronizationStatus = Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.ManagedFileSystemEntry.ManagedFileSystemEntrySynchronizationStatus.UnSynched,
        Hash = "", SignatureId = "", SignatureHash = "", LastBaseSignatureHash = "", CurrentHash = ""
    };

    /// <summary>
    /// Filters the caller leaves out stay null; the unfiltered call in the first test returns every
    /// file under the location.
    /// </summary>
    private async Task<string[]> IndexedAsync(string location, IPathFilter? pathFilter = null, IExtensionFilter? extensionFilter = null,
        ISizeFilter? sizeFilter = null, INameFilter? nameFilter = null, bool includeSubEntries = true)
    {
        var request = _context.MessageFactory.CreateDiscoveryRequestData(_context.ObjectFactory.CreateFileSystemEntryReference(location, _context.Runtime.CurrentPlatform),
            FileSystemEntryType.File, nameFilter: nameFilter, fileExtensionFilter: extensionFilter, sizeFilter: sizeFilter, pathFilter: pathFilter,
            includeSubEntries: includeSubEntries);
        // One manager per call, disposed asynchronously once the query has finished.
        await using var entryManager = _container.Resolve<IFileSystemEntryManager>();
        // Paths are sorted so that the order the database returns them in does not affect the
        // comparison.
        return (await entryManager.GetFileSystemEntriesAsync(request)).Select(entry => entry.Path).Order().ToArray();
    }

    [Fact]
    public async Task TheIndexOfAFolder_HoldsItsFilesInEverySubFolder_AndExcludedPathsAreSkipped()
    {
        // With no filters, all four files under backup are returned at every depth, and e.txt
        // under other is left out.
        Assert.Equal(new[] { $"{_index}/backup/a.txt", $"{_index}/backup/excluded/d.txt", $"{_index}/backup/sub/b.DAT", $"{_index}/backup/sub/deeper/c.txt" }, await IndexedAsync($"{_index}/backup"));

        // A blacklist path filter that lists d.txt removes only that file.
        Assert.Equal(new[] { $"{_index}/backup/a.txt", $"{_index}/backup/sub/b.DAT", $"{_index}/backup/sub/deeper/c.txt" },
            await IndexedAsync($"{_index}/backup", pathFilter: _context.ObjectFactory.CreatePathFilter("excluded", FilterMode.BlackList, $"{_index}/backup/excluded/d.txt")));
    }

    [Fact]
    public async Task WithoutSubEntries_OnlyTheLocationItselfMatches()
    {
        // With sub-entries off, a file location returns just that file, and the folder location
        // returns nothing because no file record has the folder's own path.
        Assert.Equal(new[] { $"{_index}/backup/a.txt" }, await IndexedAsync($"{_index}/backup/a.txt", includeSubEntries: false));
        Assert.Empty(await IndexedAsync($"{_index}/backup", includeSubEntries: false));
    }

    [Fact]
    public async Task AFolderWhoseNameOnlyBeginsWithTheLocationsName_IsNotUnderIt()
    {
        // "backup_old" starts with the same characters as "backup", so a plain string prefix match
        // would wrongly include it; matching has to go by whole path segments.
        AgentContainer.SeedDatabase(_container, Entry($"{_index}/backup_old/f.txt", 1));

        Assert.DoesNotContain($"{_index}/backup_old/f.txt", await IndexedAsync($"{_index}/backup"));
    }

    [Fact]
    public async Task ExtensionsMatchWithoutCaseOrLeadingSeparators_AndSizeIsALowerOrUpperBound()
    {
        // The whitelist value " .dat" has a leading space and dot, yet it matches "b.DAT", so both
        // are dropped and case is ignored.
        Assert.Equal(new[] { $"{_index}/backup/sub/b.DAT" }, await IndexedAsync($"{_index}/backup", extensionFilter: _context.ObjectFactory.CreateExtensionFilter("dat", FilterMode.WhiteList, " .dat")));
        // The blacklist value ";TXT" removes every .txt file, which leaves only b.DAT.
        Assert.Equal(new[] { $"{_index}/backup/sub/b.DAT" }, await IndexedAsync($"{_index}/backup", extensionFilter: _context.ObjectFactory.CreateExtensionFilter("no txt", FilterMode.BlackList, ";TXT")));

        // A lower boundary of 20 keeps lengths 20 and 30, so the bound is inclusive; e.txt at 40
        // lies outside the location.
        Assert.Equal(new[] { $"{_index}/backup/excluded/d.txt", $"{_index}/backup/sub/deeper/c.txt" },
            await IndexedAsync($"{_index}/backup", sizeFilter: _context.ObjectFactory.CreateSizeFilter("big", FilterMode.WhiteList, 20, FilterNumericBoundaryType.LowerBoundary)));
        // An upper boundary of 10 keeps lengths 5 and 10, so this bound is inclusive too.
        Assert.Equal(new[] { $"{_index}/backup/a.txt", $"{_index}/backup/sub/b.DAT" },
            await IndexedAsync($"{_index}/backup", sizeFilter: _context.ObjectFactory.CreateSizeFilter("small", FilterMode.WhiteList, 10, FilterNumericBoundaryType.UpperBoundary)));
    }

    [Fact]
    public async Task IncludedPaths_SelectListedFilesAndEverythingUnderListedFolders()
    {
        // A path that ends with a separator names a folder.
        var included = _context.ObjectFactory.CreatePathFilter("included", FilterMode.WhiteList, $"{_index}/backup/a.txt", $"{_index}/backup/sub/", $"{_index}/other/");

        // a.txt is listed directly, b.DAT and c.txt fall under sub/ at any depth, and d.txt is not
        // listed; other/ lies outside the location, so e.txt still does not appear.
        Assert.Equal(new[] { $"{_index}/backup/a.txt", $"{_index}/backup/sub/b.DAT", $"{_index}/backup/sub/deeper/c.txt" }, await IndexedAsync($"{_index}/backup", pathFilter: included));
    }
}
