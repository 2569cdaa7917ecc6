namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Organization;

/// <summary>
/// An organisation's type as sent by the service, such as "client" or "enduser".
/// </summary>
public class OrganizationTypeInfo
{
    public string Name { get; set; }
}

/// <summary>
/// An organisation's contact profile as sent by the service.
/// </summary>
public class OrganizationProfileInfo
{
    public string Email { get; set; }
    public string Staff { get; set; }
    public string TaxNo { get; set; }
}
