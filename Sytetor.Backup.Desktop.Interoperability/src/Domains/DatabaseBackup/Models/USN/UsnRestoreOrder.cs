/*
 * A restore job: the restore type, target server address and credentials, and the list of items to
 * restore.
 */
using System.Collections.Generic;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models.USN;

public class UsnRestoreOrder
{
    public UsnRestoreOrderType Type { get; set; }
    public string ServerAddress { get; set; }
    public string UserName { get; set; }
    public string Password { get; set; }
    public List<UsnRestoreItem> Items { get; set; }
}
