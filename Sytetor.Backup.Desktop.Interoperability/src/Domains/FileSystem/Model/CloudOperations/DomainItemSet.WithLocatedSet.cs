/*
 * A list of items tagged with an application domain; the derived located set adds a Location
 * string.
 */
using System.Collections.Generic;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.CloudOperations;

public class DomainItemSet<TItem>
{
    public IList<TItem> Items { get; set; }
    public ApplicationDomain Domain { get; set; }
    /// <summary>
    /// The ToString text of Domain, computed on each read.
    /// </summary>
    public string DomainName => Domain.ToString();
}

public class LocatedDomainItemSet<TItem> : DomainItemSet<TItem>
{
    public string Location { get; set; }
}
