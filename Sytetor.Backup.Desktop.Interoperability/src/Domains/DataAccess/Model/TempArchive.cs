/*
 * Tracks local archive paths as a tree. ParentId points to another TempArchive, while
 * ArchiveCloudId and CloudParentId hold cloud-side ids that may be null.
 */
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Base;
using System.ComponentModel.DataAnnotations.Schema;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.CloudOperations;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Models;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;

public class TempArchive : BaseEntity<long>
{
    /// <summary>
    /// A null ParentId marks an archive with no parent in the tree.
    /// </summary>
    public long? ParentId { get; set; }
    public virtual TempArchive? Parent { get; set; }
    public long? ArchiveCloudId { get; set; }
    public string NativePath { get; set; }
    public bool IsUploaded { get; set; }
    public long? CloudParentId { get; set; }
}
