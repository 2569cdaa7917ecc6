/*
 * Tests ExtensionSearchResult.SearchExtension on a temporary folder tree. Matching files come back
 * with name, full path, length and last write time, and the match ignores extension case and the
 * leading dot. Folders are included only when asked, and a missing root sets the error flag.
 */
using Sytetor.Backup.Desktop.FileSystem;
using Xunit;

namespace Sytetor.Backup.Desktop.Tests.FileSystem;

/// <summary>
/// The extension search as the MFT discoverer and search provider call it: through the imaging
/// wrapper (GarvaNo.General) into the native engine (its stand-in here).
/// </summary>
public class ExtensionSearchTests : IDisposable
{
    /// <summary>
    /// A fresh folder for each test instance, removed with all its contents in Dispose.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("extension-search-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    [Fact]
    public void SearchExtension_ReturnsTheListedExtensionsFiles_AndFoldersWhenAsked()
    {
        var a = Path.Join(_root, "a.txt");
        System.IO.File.WriteAllBytes(a, new byte[5]);
        System.IO.File.WriteAllBytes(Path.Join(_root, "b.log"), new byte[7]);
        Directory.CreateDirectory(Path.Join(_root, "sub"));
        System.IO.File.WriteAllBytes(Path.Join(_root, "sub", "c.TXT"), new byte[9]);

        var files = ExtensionSearchResult.SearchExtension('C', ".txt", _root);

        Assert.False(files.error);
        // c.TXT in the subfolder matches .txt, so the search descends and ignores case; b.log is
        // left out.
        Assert.Equal(new[] { "a.txt", "c.TXT" }, files.Files.Select(file => file.Name).Order());
        var found = files.Files.Single(file => file.FullName == a);
        Assert.Equal(5ul, found.Length);
        Assert.Equal(System.IO.File.GetLastWriteTime(a), found.LastWriteTime, TimeSpan.FromSeconds(1));

        // The dot-less extension in a list matches as ".txt" did, and the last argument adds
        // folders: two files plus sub make three.
        var withFolders = ExtensionSearchResult.SearchExtension('C', new List<string> { "txt" }, _root, true);

        Assert.Equal(3, withFolders.Files.Count);
        var folder = Assert.Single(withFolders.Files, file => file.Attributes.HasFlag(FileAttributes.Directory));
        Assert.Equal(Path.Join(_root, "sub"), folder.FullName);
        // sub holds only c.TXT, so its non-recursive child count is 1.
        Assert.Equal(1ul, folder.NonRecursiveChildCount);

        Assert.True(ExtensionSearchResult.SearchExtension('C', ".txt", Path.Join(_root, "missing")).error);
    }
}
