/*
 * One server address with its list of database names and a BackupNewDbs flag.
 */
using System.Collections.Generic;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models.USN;

public class USNDbServerData
{
    public string ServerAddress { get; set; }
    public List<string> DatabaseNameList { get; set; }
    public bool BackupNewDbs { get; set; }
}
