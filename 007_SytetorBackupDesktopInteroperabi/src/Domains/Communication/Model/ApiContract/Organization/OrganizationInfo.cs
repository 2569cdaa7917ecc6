namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Organization;

/// <summary>
/// An organisation of the signed-in user: its name, its type (such as "client" or "enduser") and
/// its profile.
/// </summary>
public class OrganizationInfo
{
    public long Id { get; set; }
    public string Name { get; set; }
    public OrganizationTypeInfo Type { get; set; }
    public OrganizationProfileInfo Profile { get; set; }
}

public class OrganizationTypeInfo
{
    public string Name { get; set; }
}

public class OrganizationProfileInfo
{
    public string Email { get; set; }
    public string Staff { get; set; }
    public string TaxNo { get; set; }
}
