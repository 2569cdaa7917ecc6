/*
 * Supplies the file system domain's context; IsMftEnabled reports true when the configured search
 * provider name contains "MFT" in any letter case, such as "mft" or "UseMft".
 */
using Autofac;
using Sytetor.Backup.Desktop.Interoperability.Base.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Factory;

namespace Sytetor.Backup.Desktop.FileSystem.Context
{
    public class FileSystemContext : ContextBase<IFileSystemObjectFactory, IFileSystemMessageFactory, IFileSystemEventFactory>, IFileSystemContext
    {
        public FileSystemContext(ILifetimeScope lifetimeScope) : base(lifetimeScope)
        {
        }

        /// <inheritdoc />
        public bool IsMftEnabled() => Runtime.Configuration.PreferredFileSystemSearchProvider.ToUpper().Contains("MFT");
    }
}
