namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Organization;

/// <summary>
/// Kind of an address book: a user's own, or one shared across the organization.
/// </summary>
public enum BookType
{
    Personal,
    Public
}
