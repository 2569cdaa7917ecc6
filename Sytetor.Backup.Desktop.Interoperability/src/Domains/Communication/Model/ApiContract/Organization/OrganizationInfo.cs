/*
 * An organization with name, type, profile and a Parent of the same type, so organizations nest
 * into a chain.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Organization;

public class OrganizationInfo
{
    public long Id { get; set; }
    public string Name { get; set; }
    public OrganizationInfo Parent { get; set; }
    public OrganizationTypeInfo Type { get; set; }
    public OrganizationProfileInfo Profile { get; set; }
}
