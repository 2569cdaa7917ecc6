/*
 * Checks that physical discovery and the discovery service, resolved from the container Startup
 * builds, find the files of a temporary tree, apply extension, name, size, path and sub-folder
 * rules, and refuse a path that does not exist. xUnit makes a new instance for each test, so each
 * test gets its own tree, container and context, and Dispose removes them. The Request helper
 * builds discovery request data through the context's message and object factories, and
 * DiscoverAsync runs the physical discoverer on it and returns the sorted full paths.
 */
using Autofac;
using Sytetor.Backup.Desktop.FileSystem;
using Sytetor.Backup.Desktop.FileSystem.Component.DiskManager;
using Sytetor.Backup.Desktop.FileSystem.Component.FileSystemEntryFilterer;
using Sytetor.Backup.Desktop.FileSystem.Component.FileSystemEntryManager;
using Sytetor.Backup.Desktop.FileSystem.Component.FileSystemSearcher;
using Sytetor.Backup.Desktop.FileSystem.Component.PhysicalFileSystemDiscoverer;
using Sytetor.Backup.Desktop.FileSystem.Context;
using Sytetor.Backup.Desktop.FileSystem.Factory;
using Sytetor.Backup.Desktop.FileSystem.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.Filter;
using Sytetor.Backup.Desktop.Interoperability.Base.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Filter;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Service;
using Sytetor.Backup.Desktop.Tests.Share;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using Xunit;

namespace Sytetor.Backup.Desktop.Tests.FileSystem;

/// <summary>
/// xUnit runs the tests of one collection one after another, not in parallel.
/// </summary>
[Collection(CoreCollection.Name)]
public class FileSystemDiscoveryTests : IDisposable
{
    /// <summary>
    /// Made per instance, so each test writes its four files into its own folder.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("fs-discovery-").FullName;
    private readonly StartupContainer _agent;
    private readonly IContainer _container;
    private readonly IFileSystemContext _context;

    public FileSystemDiscoveryTests()
    {
        // The sizes 5, 10, 20 and 30 let the size rule split the tree: with a lower boundary of
        // 20, only c.txt and d.txt pass.
        Write("a.txt", 5);
        Write("sub/b.dat", 10);
        Write("sub/deeper/c.txt", 20);
        Write("excluded/d.txt", 30);

        // The agent's container, as the agent's Startup builds it.
        _agent = new StartupContainer();
        _container = _agent.Container;
        // The application manager's start sets the central logger.
        IRuntimeInfo.SetCentralLoggerS(Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance);
        _context = _container.Resolve<IFileSystemContext>();
    }

    public void Dispose()
    {
        _agent.Dispose();
        // Recursive, so the nested sub and sub/deeper folders go too.
        Directory.Delete(_root, true);
    }

    private void Write(string relativePath, int length)
    {
        var path = Path.Join(_root, relativePath);
        // Creates missing parents, such as sub/deeper for c.txt; without this, WriteAllBytes fails
        // on a folder that does not exist.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        System.IO.File.WriteAllBytes(path, new byte[length]);
    }

    private string PathOf(string relativePath) => Path.Join(_root, relativePath);

    /// <summary>
    /// Sub-entries are included unless a test turns them off, and each filter is left null unless
    /// the test passes one.
    /// </summary>
    private IFileSystemDiscoveryRequestData Request(string path, FileSystemEntryType entryType, IPathFilter? pathFilter = null,
        IExtensionFilter? extensionFilter = null, ISizeFilter? sizeFilter = null, INameFilter? nameFilter = null, bool includeSubEntries = true)
        => _context.MessageFactory.CreateDiscoveryRequestData(_context.ObjectFactory.CreateFileSystemEntryReference(path, _context.Runtime.CurrentPlatform),
            entryType, nameFilter: nameFilter, fileExtensionFilter: extensionFilter, sizeFilter: sizeFilter, pathFilter: pathFilter,
            includeSubEntries: includeSubEntries, indexPhysicalDiscoveryResults: false);

    /// <summary>
    /// Sorting makes the result independent of the order discovery returns entries, so tests can
    /// compare against sorted arrays.
    /// </summary>
    private async Task<string[]> DiscoverAsync(IFileSystemDiscoveryRequestData request)
        => (await _container.Resolve<IPhysicalFileSystemDiscoverer>().DiscoverAsFileSystemInfoAsync(request)).Select(entry => entry.FullName).Order().ToArray();

    [Fact]
    public async Task FilesUnderAFolder_AreDiscoveredInEverySubFolderAndInspectedAsNewAgainstAnEmptyIndex()
    {
        var request = Request(_root, FileSystemEntryType.File | FileSystemEntryType.Folder);
        // An empty index means no file is known yet, so each discovered file should be reported as
        // New.
        request.IndexInquiryHandler = () => Task.FromResult(Enumerable.Empty<ManagedFileSystemEntry>());

        var response = await _container.Resolve<IFileSystemDiscoveryService>()
            .DiscoverFileSystemEntriesAsync(_context.MessageFactory.CreateServiceRequest(this, request));

        Assert.True(response.IsSuccessful, response.Exception?.ToString());
        // The response holds folders as well as files, so only FileInfo entries are compared with
        // the four written files.
        var files = response.Data.Where(descriptor => descriptor.PhysicalEntry is System.IO.FileInfo).ToArray();
        Assert.Equal(new[] { "a.txt", "sub/b.dat", "sub/deeper/c.txt", "excluded/d.txt" }.Select(PathOf).Order(),
            files.Select(descriptor => descriptor.PhysicalEntry.FullName).Order());
        Assert.All(files, descriptor => Assert.Equal(FileSystemEntryDiscoveryStatus.New, descriptor.SynchStatus));
        Assert.Contains(response.Data, descriptor => descriptor.PhysicalEntry?.FullName == PathOf("sub/deeper"));
    }

    [Fact]
    public async Task APathThatDoesNotExist_IsRefused()
    {
        var missing = PathOf("missing");

        // The physical discoverer gives an empty result for the missing path, while the service
        // below reports failure with no data.
        Assert.Empty(await DiscoverAsync(Request(missing, FileSystemEntryType.File | FileSystemEntryType.Folder)));

        var response = await _container.Resolve<IFileSystemDiscoveryService>()
            .GetFileSystemEntryAsync(_context.MessageFactory.CreateServiceRequest(this, missing));
        Assert.False(response.IsSuccessful);
        Assert.Null(response.Data);
    }

    [Fact]
    public async Task PhysicalDiscovery_AppliesTheExtensionSizeAndSubFolderRules()
    {
        // The filter lists ".TXT" yet matches all three .txt files, so the extension comparison
        // ignores case here.
        Assert.Equal(new[] { PathOf("a.txt"), PathOf("excluded/d.txt"), PathOf("sub/deeper/c.txt") },
            await DiscoverAsync(Request(_root, FileSystemEntryType.File, extensionFilter: _context.ObjectFactory.CreateExtensionFilter("txt", FilterMode.WhiteList, ".TXT"))));

        // A black list on .txt and .log leaves only b.dat.
        Assert.Equal(new[] { PathOf("sub/b.dat") },
            await DiscoverAsync(Request(_root, FileSystemEntryType.File, extensionFilter: _context.ObjectFactory.CreateExtensionFilter("no text", FilterMode.BlackList, ".txt", ".log"))));

        // The name black list drops a.txt and sub/deeper/c.txt, leaving d.txt and b.dat.
        Assert.Equal(new[] { PathOf("excluded/d.txt"), PathOf("sub/b.dat") },
            await DiscoverAsync(Request(_root, FileSystemEntryType.File, nameFilter: _context.ObjectFactory.CreateNameFilter("not these", FilterMode.BlackList, "a.txt", "c.txt"))));

        // The lower boundary is inclusive: c.txt at exactly 20 bytes passes, along with d.txt at
        // 30.
        Assert.Equal(new[] { PathOf("excluded/d.txt"), PathOf("sub/deeper/c.txt") },
            await DiscoverAsync(Request(_root, FileSystemEntryType.File, sizeFilter: _context.ObjectFactory.CreateSizeFilter("big", FilterMode.WhiteList, 20, FilterNumericBoundaryType.LowerBoundary))));

        // Without sub-entries only the file directly under the root is found.
        Assert.Equal(new[] { PathOf("a.txt") }, await DiscoverAsync(Request(_root, FileSystemEntryType.File, includeSubEntries: false)));

        // The white list yields the listed sub folder itself but not its files, and gone.txt,
        // which was never written, does not appear.
        Assert.Equal(new[] { PathOf("a.txt"), PathOf("sub") },
            await DiscoverAsync(Request(_root, FileSystemEntryType.File, pathFilter: _context.ObjectFactory.CreatePathFilter("listed", FilterMode.WhiteList, PathOf("sub"), PathOf("a.txt"), PathOf("gone.txt")))));
    }
}
