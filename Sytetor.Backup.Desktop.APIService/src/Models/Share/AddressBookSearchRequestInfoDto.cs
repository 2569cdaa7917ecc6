/*
 * Holds search text and a set of book types to filter address book entries by.
 */
namespace Sytetor.Backup.Desktop.APIService.Models.Share;

public class AddressBookSearchRequestInfoDto
{
    public string[] Type { get; set; }
    public string Search { get; set; }
}
