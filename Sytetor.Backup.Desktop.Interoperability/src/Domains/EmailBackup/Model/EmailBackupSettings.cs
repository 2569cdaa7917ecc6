namespace Sytetor.Backup.Desktop.Interoperability.Domains.EmailBackup.Model;

public class EmailBackupSettings
{
    public EmailBackupMode EmailBackupMode { get; set; }
    /// <summary>
    /// Recomputed from EmailBackupMode on every read and has no setter.
    /// </summary>
    public string EmailBackupModeName { get => EmailBackupMode.ToString(); }
    /// <summary>
    /// Represents the frequency of email backups
    /// </summary>
    public TimeSpan EmailBackupFrequency { get; set; }
}
