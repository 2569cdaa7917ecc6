/*
 * Holds an optional File entity from DataAccess.Model as the backup file.
 */
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;

#nullable enable

namespace Sytetor.Backup.Desktop.Interoperability.Domains.EmailBackup.Model;

public class EmailBackupProfile
{
    public File? BackupFile { get; set; }
}
