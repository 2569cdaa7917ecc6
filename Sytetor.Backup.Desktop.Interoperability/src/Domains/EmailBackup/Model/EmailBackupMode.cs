/*
 * Lists the email backup modes: disabled, manual or automatic.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.EmailBackup.Model
{
    public enum EmailBackupMode
    {
        Disabled,
        Manual,
        Auto
    }
}
