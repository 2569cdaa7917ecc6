/*
 * Search text with an array of type filters.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Organization;

public class AddressBookSearchRequestInfo
{
    public string[] Type { get; set; }
    public string Search { get; set; }
}
