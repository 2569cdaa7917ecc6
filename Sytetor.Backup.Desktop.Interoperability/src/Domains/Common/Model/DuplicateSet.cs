/*
 * Groups items under one shared key, together with a favoured item.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.Common.Model;

public class DuplicateSet<TKey, TItem>
{
    public TKey Key { get; set; }
    
    public TItem FavouredItem { get; set; }
    
    public IEnumerable<TItem> Items { get; set; }

    public override string ToString()
    {
        // A key "a.txt" with three items prints "a.txt [3]".
        return $"{Key} [{Items.Count()}]";
    }
}
