/*
 * Describes an installation by id and Uuid, with its status, its folders and lifecycle times.
 */
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Common;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Folder;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Installation;

public class InstallationInfo
{
    public long Id { get; set; }
    public Guid Uuid { get; set; }
    public ApiModelStatus Status { get; set; }
    public IEnumerable<FolderInfo> Folders { get; set; }
    public long CreatedBy { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    /// <summary>
    /// Not nullable, so a missing key leaves DateTime.MinValue and the property can never hold
    /// null.
    /// </summary>
    public DateTime DeletedAt { get; set; }



}
