/*
 * Event factory for the file system domain; it adds no members, so all behaviour comes from
 * EventFactory.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Factory;

namespace Sytetor.Backup.Desktop.FileSystem.Factory;

public class FileSystemEventFactory : EventFactory, IFileSystemEventFactory
{
    
}
