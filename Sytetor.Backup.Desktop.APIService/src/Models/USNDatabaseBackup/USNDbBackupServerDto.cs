/*
 * Identifies one database server by address, lists the chosen database names, and says whether
 * newly found databases should also be backed up.
 */
using System.Collections.Generic;
using Sytetor.Backup.Desktop.APIService.Models.Common;
using Sytetor.Backup.Desktop.APIService.Models.DatabaseBackup.TwoWay;

namespace Sytetor.Backup.Desktop.APIService.Models.USNDatabaseBackup;

public class USNDbBackupServerDto
{
    public string ServerAddress { get; set; } = null!;
    /// <summary>
    /// Declared nullable but initialized with null!, so the list starts null until it is assigned.
    /// </summary>
    public List<string >?DatabaseNameList { get; set; } = null!;
    public bool BackupNewDbs { get; set; }
}
