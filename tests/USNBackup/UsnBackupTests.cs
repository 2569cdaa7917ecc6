/*
 * Runs USNBackup's managers end to end on files in a temporary folder of each test. A backup
 * queues a file, submits to get its one stream, copies that stream into a binary under the
 * binaries folder, terminates it to a metadata file beside the source, then posts and frees the
 * manager. A restore goes the other way, reading the metadata back over the same binaries folder.
 * Store's name argument keeps a full and a version backup apart in that folder. The failure tests
 * check which step refuses when a file is missing, a stream is left unread or a binary is damaged.
 */
using USNBackup;
using Xunit;

namespace Sytetor.Backup.Desktop.Tests.UsnBackup;

/// <summary>
/// File backup and restore through USNBackup over the native engine (its stand-in here), as the
/// version managers call it: queue, submit, read each stream to its binary, terminate with a
/// metadata path, post; restore from the metadata and the directory of binaries.
/// </summary>
public class UsnBackupTests : IDisposable
{
    /// <summary>
    /// Each test class instance gets its own folder, so the fixed file names below never meet
    /// another test's files.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("usnbackup-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// The source always has the same name, so a version backup finds its file at the path the full
    /// backup recorded.
    /// </summary>
    private string WriteSource(byte[] content)
    {
        var path = Path.Combine(_dir, "mail.pst");
        File.WriteAllBytes(path, content);
        return path;
    }

    /// <summary>
    /// Only the first half is random and the rest stays zero, so the content compresses. For
    /// example, 3 * 1024 * 1024 + 17 = 3,145,745 bytes gives 1,572,872 random bytes followed by
    /// 1,572,873 zeros.
    /// </summary>
    private static byte[] Content(int seed, int length)
    {
        var bytes = new byte[length];
        new Random(seed).NextBytes(bytes.AsSpan(0, length / 2));
        return bytes;
    }

    /// <summary>
    /// Reads the stream to a binary in the binaries folder and terminates it to metadata.
    /// </summary>
    private TerminateBackupResult Store(BackupStream stream, string name)
    {
        // CreateDirectory returns the existing folder when a second backup in the same test stores
        // into it.
        var binaries = Directory.CreateDirectory(Path.Combine(_dir, "binaries")).FullName;
        using (var binary = File.Create(Path.Combine(binaries, name + Utility.BinaryExtension)))
            stream.CopyTo(binary, 64 * 1024);
        // Termination is only reached after CopyTo has drained the stream; the early-termination
        // test shows it fails otherwise.
        return stream.TerminateSuccessfullBackup(Path.Combine(_dir, name + Utility.MetadataExtension));
    }

    private byte[] Restore(string metadataPath)
    {
        // Restore needs both the metadata and the folder holding the binary it names.
        using var restore = StaticFunctions.PrepareLocalRestore(metadataPath, Path.Combine(_dir, "binaries"));
        using var output = new MemoryStream();
        restore.CopyTo(output);
        return output.ToArray();
    }

    /// <summary>
    /// The stream is handed out so a caller can check its version, chain and lengths after the
    /// manager has been freed.
    /// </summary>
    private TerminateBackupResult BackupFull(string path, ALNEMEX_COMPRESSION_TYPE compression, out BackupStream stream)
    {
        var manager = new BackupManager();
        Assert.True(manager.QueueFull(path, compression));
        stream = Assert.Single(manager.Submit());
        var result = Store(stream, "full");
        Assert.True(manager.PostAndFree());
        return result;
    }

    [Fact]
    public void InitLibraryAndJournals_AsTheAgentStarts()
    {
        var log = Path.Combine(_dir, "usn_bg_nar_log_file.txt");
        Utility.InitLibrary(log);

        // At least one journal must initialise, and the C volume's journal must report enabled.
        Assert.Contains(true, Utility.InitAllJournals());
        Assert.True(Utility.IsUSNJournalEnabled('C'));
        Assert.True(File.Exists(log));
    }

    [Fact]
    public void FullBackup_RestoresTheSameBytes()
    {
        var content = Content(1, 3 * 1024 * 1024 + 17);
        var path = WriteSource(content);

        var result = BackupFull(path, ALNEMEX_COMPRESSION_TYPE.Zstd, out var stream);

        Assert.True(result.Success);
        // A full backup starts the chain at version 0.
        Assert.Equal(0, stream.Version);
        Assert.Equal(path, stream.FileName);
        Assert.Equal((ulong)content.Length, stream.RealLength);
        Assert.Equal(Stream_Error.Stream_Error_None, stream.StreamError);
        Assert.Equal(content, Restore(result.MetadataPath));
    }

    [Fact]
    public void VersionBackup_FromPreviousMetadata_RestoresTheNewBytes()
    {
        var path = WriteSource(Content(2, 200_000));
        var full = BackupFull(path, ALNEMEX_COMPRESSION_TYPE.Lz4, out var fullStream);
        var changed = Content(3, 250_000);
        File.WriteAllBytes(path, changed);

        var manager = new BackupManager();
        // A version is queued from the previous backup's metadata path rather than the file path;
        // Store gets a new name so the full backup's binary stays beside it for the chain.
        Assert.True(manager.QueueVersion(full.MetadataPath, ALNEMEX_COMPRESSION_TYPE.none));
        var stream = Assert.Single(manager.Submit());
        var version = Store(stream, "version1");
        Assert.True(manager.PostAndFree());

        Assert.Equal(1, stream.Version);
        Assert.Equal(fullStream.ChainGuid, stream.ChainGuid);
        Assert.Equal(changed, Restore(version.MetadataPath));
        // Both metadata files in the folder form one chain, listed as versions 0 then 1.
        var chain = Assert.Single(StaticFunctions.GetBackupsInDirectory(_dir));
        Assert.Equal(new[] { 0, 1 }, chain.Backups.Select(b => b.BackupVersion));
    }

    [Fact]
    public void FileThatCannotBeOpened_IsAPrepareError_AndTheBackupEndsAsFailed()
    {
        var manager = new BackupManager();
        manager.QueueFull(Path.Combine(_dir, "missing.pst"), ALNEMEX_COMPRESSION_TYPE.Zstd);
        var stream = Assert.Single(manager.Submit());

        // The missing file is reported on the submitted stream, not by QueueFull; the stream must
        // still be terminated as failed before the post succeeds.
        Assert.Equal(BACKUP_ERROR.R_COULDNT_OPEN_FILE, stream.PrepareError);
        Assert.False(string.IsNullOrEmpty(stream.ErrorDescription));
        stream.TerminateFailedBackup();
        Assert.True(manager.PostAndFree());
    }

    [Fact]
    public void StreamNotReadToItsEnd_CannotTerminateOrPost()
    {
        var manager = new BackupManager();
        manager.QueueFull(WriteSource(Content(4, 100_000)), ALNEMEX_COMPRESSION_TYPE.Zstd);
        var stream = Assert.Single(manager.Submit());
        // Only 16 of 100,000 bytes are read. Until the stream is terminated as failed, changing
        // compression, terminating successfully and posting all return false.
        stream.Read(new byte[16], 0, 16);

        Assert.False(stream.SetCompression(ALNEMEX_COMPRESSION_TYPE.none));
        Assert.False(stream.TerminateSuccessfullBackup(Path.Combine(_dir, "early.nbfsmd")).Success);
        Assert.False(manager.PostAndFree());
        stream.TerminateFailedBackup();
        Assert.True(manager.PostAndFree());
    }

    [Fact]
    public void VersionWithoutPreviousMetadata_IsNotQueued()
    {
        var manager = new BackupManager();
        Assert.False(manager.QueueVersion(Path.Combine(_dir, "none.nbfsmd"), ALNEMEX_COMPRESSION_TYPE.Zstd));
        // A refused queue leaves nothing to submit, and posting an empty manager still succeeds.
        Assert.Empty(manager.Submit());
        Assert.True(manager.PostAndFree());
    }

    [Fact]
    public void Restore_WithoutItsBinary_Throws_AndCorruptBinary_FailsTheRead()
    {
        var result = BackupFull(WriteSource(Content(5, 300_000)), ALNEMEX_COMPRESSION_TYPE.Zstd, out _);
        var binary = Path.Combine(_dir, "binaries", "full" + Utility.BinaryExtension);
        var bytes = File.ReadAllBytes(binary);

        // Flipping one byte of the stored binary makes the restore read throw IOException.
        bytes[200] ^= 0xFF;
        File.WriteAllBytes(binary, bytes);
        Assert.Throws<IOException>(() => Restore(result.MetadataPath));

        File.Delete(binary);
        // Without the binary, the failure comes earlier, in PrepareLocalRestore. xUnit's
        // Assert.Throws requires exactly Exception here, not a derived type.
        Assert.Throws<Exception>(() => StaticFunctions.PrepareLocalRestore(result.MetadataPath, Path.Combine(_dir, "binaries")));
    }

    [Fact]
    public void SqlServerBackup_IsRefusedHere_AndTheManagerSubmitsOnce()
    {
        var manager = new SQLBackupManager();

        // The queue and the submit both return false with no stream. After that one submit, a
        // second queue or submit throws InvalidOperationException, and Free is still called.
        Assert.False(manager.QueueFullBackup("MSSQLSERVER", "sales", ALNEMEX_COMPRESSION_TYPE.Zstd));
        Assert.False(manager.Submit());
        Assert.Empty(manager.Streams);
        Assert.Throws<InvalidOperationException>(() => manager.QueueFullBackup("MSSQLSERVER", "sales", ALNEMEX_COMPRESSION_TYPE.Zstd));
        Assert.Throws<InvalidOperationException>(() => manager.Submit());
        manager.Free();
    }

    [Fact]
    public void SqlRestoreWithRename_RefusedByTheEngine_Throws()
    {
        var manager = new SQLRestoreManager();

        // The error is already set when the manager is constructed, before anything is queued.
        Assert.Equal(ALNEMEX_VSS_SQL_RESTORE_ERROR.NO_SQL_WRITER_IN_SYSTEM, manager.ErrorEnum);
        Assert.Throws<Exception>(() => manager.QueueWithRename(Path.Combine(_dir, "db.nbfsmd"),
            new List<SQLRestoreNameMap> { new("C:\\data\\sales.mdf", _dir) }));
        manager.FreeObject();
    }
}
