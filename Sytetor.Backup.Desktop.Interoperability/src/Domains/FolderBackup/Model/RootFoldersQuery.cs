/*
 * Query for root folders, narrowed by an AssetOriginFilter.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Audit;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Model
{
    public class RootFoldersQuery
    {
        public AssetOriginFilter OriginFilter { get; set; }
    }
}
