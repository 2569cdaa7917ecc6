/*
 * Adds a location string to a domain item set.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.CloudOperations;

public class LocatedDomainItemSet<TItem> : DomainItemSet<TItem>
{
    public string Location { get; set; }
}
