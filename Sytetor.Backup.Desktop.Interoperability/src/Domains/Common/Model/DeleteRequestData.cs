/*
 * Bundles an item with hard-delete and cloud-delete flags and a reason.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.Common.Model;

public class DeleteRequestData<TItem>
{
    public TItem Item { get; set; }
    
    public bool HardDelete { get; set; }
    
    public bool DeleteCloudItem { get; set; }
    
    public string Reason { get; set; } 
}
