/*
 * Tests how the synchronisation object factory builds upload tasks and history entries. The
 * configuration uses 4-byte parts and 10-byte USN parts, so small version files span several
 * parts. Version files are zero-filled, written to a per-instance temporary folder, and only their
 * length affects the part count. The factory comes from its own Autofac container, where both
 * registrations are single instance.
 */
using Autofac;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.CloudOperations;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Models;
using Sytetor.Backup.Desktop.Synchronization.Configurations;
using Sytetor.Backup.Desktop.Synchronization.Factories;
using Xunit;
using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;

namespace Sytetor.Backup.Desktop.Tests.Synchronization;

public class SynchronizationObjectFactoryTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("sync-factory-").FullName;

    /// <summary>
    /// Registered as the host registers them; the configuration gets small parts so a few bytes
    /// span several of them.
    /// </summary>
    private static ISynchronizationObjectFactory CreateFactory()
    {
        var builder = new ContainerBuilder();
        builder.RegisterType<SynchronizationObjectFactory>().As<ISynchronizationObjectFactory>().SingleInstance();
        // PartLength applies to Normal files and UsnPartLength to Usn files.
        builder.RegisterInstance(new SynchronizationConfiguration { PartLength = 4, UsnPartLength = 10 })
            .As<ISynchronizationConfiguration>().SingleInstance();
        return builder.Build().Resolve<ISynchronizationObjectFactory>();
    }

    private string WriteVersion(int length)
    {
        var path = Path.Join(_folder, $"version-{length}.bin");
        // The bytes are all zero, since only the file's length matters here.
        System.IO.File.WriteAllBytes(path, new byte[length]);
        return path;
    }

    /// <summary>
    /// Part counts round up: 9 bytes in 4-byte parts gives 4, 4 and 1, so 3 parts, while 8 bytes
    /// gives exactly 2.
    /// </summary>
    [Theory]
    [InlineData(9, 3)]
    [InlineData(8, 2)]
    public void UploadTaskCountsTheVersionsPartsAndStartsFresh(int versionLength, int expectedParts)
    {
        var file = new File { Id = 7, Name = "report.docx", FileVersioningType = FileVersioningType.Normal };

        var task = CreateFactory().CreateUploadTask(file, "operation-1", WriteVersion(versionLength), "hash-1");

        // A Normal file takes its part length from PartLength.
        Assert.Equal(4, task.PartionLength);
        Assert.Equal(expectedParts, task.TotalPart);
        Assert.Equal(versionLength, task.VersionLength);
        // A new task starts at part 1 with no upload id and the Waiting status.
        Assert.Equal(1, task.CurrentPart);
        Assert.Null(task.UploadId);
        Assert.Equal(FileTransferStatus.Waiting, task.Status);
        Assert.Equal(7, task.FileId);
    }

    [Fact]
    public void UsnFilesAreCutInTheLargerUsnParts()
    {
        var file = new File { Name = "journal.bak", FileVersioningType = FileVersioningType.Usn };

        var task = CreateFactory().CreateUploadTask(file, "operation-2", WriteVersion(9), "hash-2");

        // Usn versioning uses UsnPartLength, so 9 bytes fit in one 10-byte part.
        Assert.Equal(10, task.PartionLength);
        Assert.Equal(1, task.TotalPart);
    }

    [Fact]
    public void MissingVersionFileCountsAsEmpty()
    {
        var file = new File { Name = "gone.txt", FileVersioningType = FileVersioningType.Normal };

        // The path does not exist; the test expects length 0 and zero parts rather than an
        // exception.
        var task = CreateFactory().CreateUploadTask(file, "operation-3", Path.Join(_folder, "missing.bin"), "hash-3");

        Assert.Equal(0, task.VersionLength);
        Assert.Equal(0, task.TotalPart);
    }

    [Fact]
    public void UploadRequestBecomesATaskWithItsPathsAndHash()
    {
        var request = new UploadRequest
        {
            OperationId = "operation-4", File = new File { Name = "a.txt", FileVersioningType = FileVersioningType.Normal },
            VersionPath = WriteVersion(5), Hash = "hash-4", SignaturePath = Path.Join(_folder, "a.sig")
        };

        var task = CreateFactory().CreateUploadTask(request);

        Assert.Equal("operation-4", task.OperationId);
        Assert.Equal(request.VersionPath, task.VersionPath);
        Assert.Equal("hash-4", task.FileHash);
        Assert.Equal(request.SignaturePath, task.SignaturePath);
        // Five bytes in 4-byte parts gives 4 and 1, so 2 parts.
        Assert.Equal(2, task.TotalPart);
    }

    [Fact]
    public void HistoryEntryOfAUsnUploadShowsTheOriginalPath()
    {
        var factory = CreateFactory();
        var usnFile = new File { Id = 3, Name = "db.bak", Path = "/snapshots/db.bak", FileVersioningType = FileVersioningType.Usn };
        var plainFile = new File { Id = 4, Name = "a.txt", Path = "/data/a.txt", FileVersioningType = FileVersioningType.Normal };

        var usnEntry = factory.CreateSynchronizationInfo(new UploadTask { FileId = 3, File = usnFile, OriginalPath = "/data/db.bak", Status = FileTransferStatus.Successful });
        var plainEntry = factory.CreateSynchronizationInfo(new UploadTask { FileId = 4, File = plainFile, OriginalPath = "/elsewhere/a.txt", Status = FileTransferStatus.InProgress });

        // For a Usn file the entry shows the task's OriginalPath, not the file's snapshot path.
        Assert.Equal("/data/db.bak", usnEntry.Path);
        Assert.True(usnEntry.IsSuccessful);
        // For a Normal file the entry shows the file's own Path, and the task's OriginalPath is
        // ignored.
        Assert.Equal("/data/a.txt", plainEntry.Path);
        // InProgress does not count as successful.
        Assert.False(plainEntry.IsSuccessful);
    }

    [Fact]
    public void HistoryEntryOfAFailedUploadIsNotSuccessful()
    {
        var file = new File { Id = 5, Name = "b.txt", Path = "/data/b.txt", FileVersioningType = FileVersioningType.Normal };

        // The Failed status gives an entry that is not successful.
        Assert.False(CreateFactory().CreateSynchronizationInfo(new UploadTask { FileId = 5, File = file, Status = FileTransferStatus.Failed }).IsSuccessful);
    }

    /// <summary>
    /// Deletes the temporary folder and every version file written into it.
    /// </summary>
    public void Dispose() => Directory.Delete(_folder, true);
}
