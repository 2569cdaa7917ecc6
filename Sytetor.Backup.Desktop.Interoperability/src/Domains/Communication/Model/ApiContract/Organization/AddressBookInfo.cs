namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Organization;

/// <summary>
/// Address book entry returned by the organization service.
/// </summary>
public class AddressBookInfo
{
    public long Id { get; set; }
    public string Uuid { get; set; }
    public BookType BookType { get; set; }
    public string Name { get; set; }
    public string Email { get; set; }
    public string Phone { get; set; }
    public string Avatar { get; set; }
}
