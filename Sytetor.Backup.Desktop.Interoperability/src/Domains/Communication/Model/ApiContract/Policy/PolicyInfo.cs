/*
 * A policy with name, description, default and global flags, status, creator, timestamps, feature
 * entries and the organization settings it carries.
 */
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Organization;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Policy;

public class PolicyInfo
{
    public long Id { get; set; }
    public string Name { get; set; }
    public string Description { get; set; }
    public bool IsDefault { get; set; }
    public bool IsGlobal { get; set; }
    public string Status { get; set; }
    public long CreatedBy { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? DeletedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public IEnumerable<FeaturesInfo> Features { get; set; }
    /// <summary>
    /// Null when the key is absent, so readers must check it before using its schedule fields.
    /// </summary>
    public OrganizationalSettingsInfo OrganizationalSettings { get; set; }

}
