/*
 * Checks that the folder backup object factory, resolved from a minimal Autofac container holding
 * only that registration, turns a real folder path into a monitored folder entry. Each test
 * instance creates its own temporary directory, and Dispose deletes it recursively.
 */
using Autofac;
using Sytetor.Backup.Desktop.FolderBackup.Factories;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Factory;
using Xunit;
using MonitoringStatus = Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.ManagedFileSystemEntry.ManagedFileSystemEntryMonitoringStatus;
using FileSystemEntryType = Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.FileSystemEntry.FileSystemEntryType;

namespace Sytetor.Backup.Desktop.Tests.FolderBackup;

public class FolderBackupObjectFactoryTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("folder-factory-").FullName;

    private static IFolderBackupObjectFactory CreateFactory()
    {
        var builder = new ContainerBuilder();
        builder.RegisterType<FolderBackupObjectFactory>().As<IFolderBackupObjectFactory>().SingleInstance();
        return builder.Build().Resolve<IFolderBackupObjectFactory>();
    }

    [Fact]
    public void AddedFolderIsOneMonitoredPathWithOrWithoutTrailingSeparator()
    {
        var factory = CreateFactory();
        // A real Documents folder is created, and its FullName serves as the expected path.
        var documents = Directory.CreateDirectory(Path.Join(_folder, "Documents")).FullName;

        // The same folder with and without a trailing separator must give one path without the
        // separator, named after its last segment.
        var withSeparator = factory.CreateFolder(documents + Path.DirectorySeparatorChar);
        var withoutSeparator = factory.CreateFolder(documents);

        Assert.Equal(documents, withSeparator.Path);
        Assert.Equal(withoutSeparator.Path, withSeparator.Path);
        Assert.Equal("Documents", withSeparator.Name);
        Assert.Equal(FileSystemEntryType.Folder, withSeparator.Type);
        Assert.Equal(MonitoringStatus.Monitored, withSeparator.MonitoringStatus);
    }

    public void Dispose() => Directory.Delete(_folder, true);
}
