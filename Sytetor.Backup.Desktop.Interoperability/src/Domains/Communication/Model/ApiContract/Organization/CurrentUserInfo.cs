namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Organization;

/// <summary>
/// The signed-in user as the organization service returns it; the client keeps its e-mail as the
/// current account user.
/// </summary>
public class CurrentUserInfo
{
    public string Email { get; set; }
    public IEnumerable<OrganizationInfo> Organizations { get; set; } = [];
}
