/*
 * Holds the book type, name, email and phone sent when creating an address book entry.
 */
namespace Sytetor.Backup.Desktop.APIService.Models.Share;

public class AddressBookCreateRequestInfoDto
{
    public string BookType { get; set; }
    public string Name { get; set; }
    public string Email { get; set; }
    public string Phone { get; set; }
}
