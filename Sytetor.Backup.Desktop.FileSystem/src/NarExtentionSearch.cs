namespace Sytetor.Backup.Desktop.FileSystem;

/// <summary>
/// Extended system fileInfo class
/// </summary>
public class ExtensionSearchFileInfo : System.IO.FileSystemInfo
{
    /// <summary>
    /// Gets a value indicating whether the file exists.
    /// </summary>
    /// <returns>true if the file exists; otherwise, false.</returns>
    /// <filterpriority>1</filterpriority>
    public override bool Exists => true;

    /// <summary>
    /// Gets the full path of the directory or file.
    /// </summary>
    /// <returns>A string containing the full path.</returns>
    /// <filterpriority>1</filterpriority>
    public override string FullName => f.name;

    /// <summary>
    /// Gets the name of the file. Note that <see cref="P:System.IO.FileInfo.Name" /> returns only the name of the file, and
    /// it does not include the rest of the path to that file.
    /// </summary>
    /// <returns>The name of the file.</returns>
    /// <filterpriority>1</filterpriority>
    public override string Name { get; }

    /// <summary>
    /// Built from the native flags in the constructor; Normal is used only when no flag is set.
    /// </summary>
    public FileAttributes Attributes { get; set; }

    public DateTime LastAccessTime => throw new NotImplementedException();

    public string Extension { get; set; }

    public DateTime LastWriteTime { get; set; }

    public DateTime CreationTime { get; set; }

    public DateTime CreationTimeUtc { get; set; }

    public DateTime LastWriteTimeUtc { get; set; }

    /// <summary>
    /// Unsigned, unlike FileInfo.Length, because the native size is passed through unchanged.
    /// </summary>
    public ulong Length => f.size;

    public ulong NonRecursiveChildCount => f.non_recursive_child_count;

    /// <summary>
    /// Permanently deletes a file.
    /// </summary>
    /// <exception cref="T:System.IO.IOException">
    /// An I/O error occurred while opening the file. The specified file is in use or there is an open handle on the file.
    /// </exception>
    /// <exception cref="T:System.UnauthorizedAccessException">
    /// The file is read-only or this file is in use.
    /// </exception>
    /// <filterpriority>1</filterpriority>
    public override void Delete()
    {
        System.IO.File.Delete(FullName);
    }

    /// <summary>
    /// Wraps one native search entry; the name is kept as given, and FullName returns it unchanged.
    /// </summary>
    public ExtensionSearchFileInfo(GarvaNo.FSExtensionSearchFile _f)
    {
        f = _f;

        if (f.is_hidden) Attributes |= FileAttributes.Hidden;

        if (f.is_directory) Attributes |= FileAttributes.Directory;

        if (f.is_compressed) Attributes |= FileAttributes.Compressed;

        if (f.is_encrypted) Attributes |= FileAttributes.Encrypted;

        // Normal is valid only on its own, so it is set only when no other flag was added.
        if (Attributes == 0) Attributes = FileAttributes.Normal;

        Extension = System.IO.Path.GetExtension(f.name);

        CreationTime = Utility.INTERNAL_BG_CLR_Date_To_DateTime(f.creation_date);
        LastWriteTime = Utility.INTERNAL_BG_CLR_Date_To_DateTime(f.modification_date);
        // The native dates are treated as local time when converting, so a native value that is
        // already UTC would be shifted again.
        CreationTimeUtc = CreationTime.ToUniversalTime();
        LastWriteTimeUtc = LastWriteTime.ToUniversalTime();


        // Name keeps only the last path segment, while FullName keeps the whole native name.
        Name = System.IO.Path.GetFileName(f.name);
    }

    private GarvaNo.FSExtensionSearchFile f;
}

/// <summary>
/// Extension searching result
/// </summary>
public class ExtensionSearchResult
{
    /// <summary>
    /// Error occurred while searching? 
    /// </summary>
    public bool error { get; set; }

    /// <summary>
    /// Error string if there is.
    /// </summary>
    public string ErrorDescription { get; set; }

    /// <summary>
    /// Files that fit the searching criteria.
    /// </summary>
    public List<ExtensionSearchFileInfo> Files { get; set; }

    private ExtensionSearchResult(GarvaNo.FSExtensionSearchResult clr_class)
    {
        Files = new List<ExtensionSearchFileInfo>();
        // Every native entry becomes one wrapper, in the order the engine returned them.
        foreach (GarvaNo.FSExtensionSearchFile f in clr_class.files) Files.Add(new ExtensionSearchFileInfo(f));

        // The error fields are copied as given; the file list is filled even when error is set.
        ErrorDescription = clr_class.error_description;
        error = clr_class.error;
    }

    /// <summary>
    /// Searches the extension in the selected volume.
    /// </summary>
    /// <param name="VolumeLetter">The volume letter.</param>
    /// <param name="extensions">The extenions that will be searched</param>
    /// <param name="PathToLimitSearch">The path to limit search.</param>
    /// <param name="IncludeDirectories">if set to <c>true</c> [include directories] in searching results.</param>
    /// <returns>A list of searching results.</returns>
    public static ExtensionSearchResult SearchExtension(char VolumeLetter, List<string> extensions,
        string? PathToLimitSearch = null, bool IncludeDirectories = false)
    {
        // The letter is narrowed to a signed byte, so only single-byte characters such as A to Z
        // reach the engine unchanged.
        return new ExtensionSearchResult(GarvaNo.General.SearchExtensionsInVolume((sbyte)VolumeLetter, extensions,
            PathToLimitSearch, IncludeDirectories));
    }

    /// <summary>
    ///     Searches the extension in the selected volume.
    /// </summary>
    /// <param name="VolumeLetter">The volume letter.</param>
    /// <param name="extension">The extension that will be searched</param>
    /// <param name="PathToLimitSearch">The path to limit search.</param>
    /// <param name="IncludeDirectories">if set to <c>true</c> [include directories] in searching results.</param>
    /// <returns>A list of searching results.</returns>
    public static ExtensionSearchResult SearchExtension(char VolumeLetter, string extension,
        string? PathToLimitSearch = null, bool IncludeDirectories = false)
    {
        // A null extension is passed on as a null list rather than a list holding null.
        List<string> f = null;
        if (extension is not null)
        {
            f = new List<string>();
            f.Add(extension);
        }

        return SearchExtension(VolumeLetter, f, PathToLimitSearch, IncludeDirectories);
    }
}

public class Utility
{
    /// <summary>
    /// Passes the log path to the native engine's initializer.
    /// </summary>
    public static void InitLibrary(string LogPath)
    {
        GarvaNo.General.NarInitializeLibrary(LogPath);
    }

    /// <summary>
    /// A native date that cannot form a valid DateTime, such as month 0 or day 31 in April, yields
    /// DateTime.MinValue instead of throwing.
    /// </summary>
    public static DateTime INTERNAL_BG_CLR_Date_To_DateTime(GarvaNo.BG_CLR_Date clr_date)
    {
        var time = DateTime.MinValue;
        try
        {
            time = new DateTime(
                (int)clr_date.year, (int)clr_date.month, (int)clr_date.day,
                (int)clr_date.hour, (int)clr_date.minute, (int)clr_date.second, (int)clr_date.millisecond);
        }
        catch (Exception e)
        {
        }

        return time;
    }
}
