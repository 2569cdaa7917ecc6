/*
 * Describes a stored address book entry, including identifiers and an avatar value.
 */
namespace Sytetor.Backup.Desktop.APIService.Models.Share;

public class AddressBookInfoDto
{
    /// <summary>
    /// A numeric Id and a separate string Uuid both identify the entry.
    /// </summary>
    public long Id { get; set; }
    public string Uuid { get; set; }
    public string BookType { get; set; }
    public string Name { get; set; }
    public string Email { get; set; }
    public string Phone { get; set; }   
    public string Avatar { get; set; }
}
