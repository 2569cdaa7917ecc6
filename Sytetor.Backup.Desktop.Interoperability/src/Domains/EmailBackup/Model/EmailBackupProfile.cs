/*
 * Holds a backup file record; the File alias is the data-access model, not System.IO.File.
 */
using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.EmailBackup.Model;

public class EmailBackupProfile
{
    public File BackupFile { get; set; }
}
