using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Model;
using DataAccessModel = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using FileSystemEntryType = Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.FileSystemEntry.FileSystemEntryType;

namespace Sytetor.Backup.Desktop.Interoperability.Extensions;

/// <summary>
/// File system helpers shared by the monitoring, discovery, versioning and upload code: safe time
/// reads, path casing, the system rules for ignored files, staged file groups and hashes.
/// </summary>
public static class FileSystemExtensions
{
    /// <summary>
    /// Stands for a time the file system could not report; a stored entry with this value is
    /// never compared as unchanged.
    /// </summary>
    public static readonly DateTime DefaultValueForCorruptLastWriteTime = DateTime.MinValue;

    /// <summary>
    /// Extensions (lower case, with the dot) of temporary files the system never backs up.
    /// </summary>
    public static readonly string[] TempFileExtensions = [".tmp", ".temp"];

    /// <summary>
    /// Extensions of files that stay open for writing while they are read, such as mail stores.
    /// </summary>
    private static readonly string[] LiveSyncExtensions = [".pst", ".ost"];

    /// <summary>
    /// File groups saved through a temporary copy: a change of one member is judged with the others.
    /// </summary>
    public static readonly IList<StagedFileGroup> StagedFileGroups =
    [
        new StagedFileGroup
        {
            FileExtensions = new Dictionary<string, FileGroupMemberType>
            {
                [".bak"] = FileGroupMemberType.Temporary,
                [".tmp"] = FileGroupMemberType.Temporary
            },
            FileAssociationType = FileGroupAssociationType.FileName
        }
    ];

    public static DateTime GetLastWriteTime(this FileSystemInfo fileSystemInfo)
    {
        try
        {
            return fileSystemInfo.LastWriteTime;
        }
        catch (Exception)
        {
            return DefaultValueForCorruptLastWriteTime;
        }
    }

    public static DateTime GetCreationTime(this FileSystemInfo fileSystemInfo)
    {
        try
        {
            return fileSystemInfo.CreationTime;
        }
        catch (Exception)
        {
            return DefaultValueForCorruptLastWriteTime;
        }
    }

    /// <summary>
    /// Returns the path as the file system spells it, segment by segment; a path that does not
    /// exist, or is not fully qualified, is returned unchanged.
    /// </summary>
    public static string FixFilePathCasing(this string path)
    {
        if (string.IsNullOrEmpty(path) || !Path.IsPathFullyQualified(path) || !(File.Exists(path) || Directory.Exists(path)))
            return path;

        var root = Path.GetPathRoot(path)!;
        var fixedPath = root;
        foreach (var segment in path[root.Length..].Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries))
        {
            var entries = Directory.EnumerateFileSystemEntries(fixedPath).Select(Path.GetFileName).ToList();
            var name = entries.FirstOrDefault(entry => entry == segment)
                       ?? entries.FirstOrDefault(entry => string.Equals(entry, segment, StringComparison.OrdinalIgnoreCase))
                       ?? segment;
            fixedPath = Path.Combine(fixedPath, name!);
        }

        return fixedPath;
    }

    public static FileSystemEntryType ResolveFileSystemEntryType(this FileSystemInfo fileSystemInfo)
        => fileSystemInfo is DirectoryInfo ? FileSystemEntryType.Folder : FileSystemEntryType.File;

    /// <summary>
    /// An existing directory, or a path ending with a separator, is a folder; anything else a file.
    /// </summary>
    public static FileSystemEntryType ResolveFileSystemEntryType(this string path)
        => Directory.Exists(path) || Path.EndsInDirectorySeparator(path) ? FileSystemEntryType.Folder : FileSystemEntryType.File;

    /// <summary>
    /// The system rules for files that are not backed up: tempFile checks the temporary
    /// extensions, ignoredFile the Office owner files (~$…) and thumbs.db, ignoredFolder a path
    /// that holds one of the directory exclusion keywords.
    /// </summary>
    public static bool IsIgnoredFile(this string path, bool tempFile = true, bool ignoredFile = true, bool ignoredFolder = true)
    {
        if (string.IsNullOrEmpty(path))
            return false;

        var name = Path.GetFileName(path);
        if (tempFile && TempFileExtensions.Contains(Path.GetExtension(name).ToLowerInvariant()))
            return true;

        if (ignoredFile && (name.StartsWith("~$") || string.Equals(name, "thumbs.db", StringComparison.OrdinalIgnoreCase)))
            return true;

        return ignoredFolder && IRuntimeInfo.DirectoryExclusionKeywordsS
            .Any(keyword => path.Contains(keyword, StringComparison.OrdinalIgnoreCase));
    }

    public static bool IsIgnoredFile(this FileSystemInfo fileSystemInfo, bool tempFile = true, bool ignoredFile = true, bool ignoredFolder = true)
        => fileSystemInfo.FullName.IsIgnoredFile(tempFile, ignoredFile, ignoredFolder);

    public static bool Exists(this DataAccessModel.ManagedFileSystemEntry entry)
        => entry?.Path is { } path && (File.Exists(path) || Directory.Exists(path));

    public static bool DoesSupportLiveSync(string extension)
        => LiveSyncExtensions.Contains(extension?.ToLowerInvariant());

    public static bool DoesSupportLiveSync(this DataAccessModel.File file)
        => DoesSupportLiveSync(file.Extension);

    /// <summary>
    /// Lower-case hex SHA-256 of the file, or null when there is no such file.
    /// </summary>
    public static string? CalculateFileHash(this string path)
    {
        if (!File.Exists(path))
            return null;

        using var stream = File.OpenRead(path);
        return Convert.ToHexStringLower(SHA256.HashData(stream));
    }

    /// <summary>
    /// Lower-case hex MD5 of the stream from its position to its end, as the storage reports it
    /// in an ETag; the stream is left at its end.
    /// </summary>
    public static string CalculateFileHashWithMd5Algorithm(this Stream stream)
        => Convert.ToHexStringLower(MD5.HashData(stream));

    /// <summary>
    /// Lower-case hex MD5 of the next length bytes of the stream.
    /// </summary>
    public static string CalculatePartHashWithMd5Algorithm(this Stream stream, long length)
    {
        using var md5 = IncrementalHash.CreateHash(HashAlgorithmName.MD5);
        var buffer = new byte[81920];
        var remaining = length;
        int read;
        while (remaining > 0 && (read = stream.Read(buffer, 0, (int)Math.Min(buffer.Length, remaining))) > 0)
        {
            md5.AppendData(buffer, 0, read);
            remaining -= read;
        }

        return Convert.ToHexStringLower(md5.GetHashAndReset());
    }
}
