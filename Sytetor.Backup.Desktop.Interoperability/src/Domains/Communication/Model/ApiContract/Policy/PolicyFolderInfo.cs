/*
 * A folder path attached to a policy, with status text, an optional known folder and lifecycle
 * times; PolicyId may be null.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Policy;


public class PolicyFolderInfo
{
    public long Id { get; set; }
    public long? PolicyId { get; set; }
    public string Path { get; set; }
    public string Status { get; set; }
    public DateTime? DeletedAt { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public KnownFolderInfo KnownFolder { get; set; }

}
