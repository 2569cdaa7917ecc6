/*
 * Items tagged with an application domain; DomainName is computed from Domain on each read.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.CloudOperations;

public class DomainItemSet<TItem>
{
    public IList<TItem> Items { get; set; }
    public ApplicationDomain Domain { get; set; }
    public string DomainName { get => Domain.ToString(); }
}
