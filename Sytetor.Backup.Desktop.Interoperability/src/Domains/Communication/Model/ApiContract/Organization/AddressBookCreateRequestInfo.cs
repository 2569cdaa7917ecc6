namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Organization;

/// <summary>
/// Request body for creating an address book entry.
/// </summary>
public class AddressBookCreateRequestInfo
{
    public BookType BookType { get; set; }
    public string Name { get; set; }
    public string Email { get; set; }
    public string Phone { get; set; }
}
