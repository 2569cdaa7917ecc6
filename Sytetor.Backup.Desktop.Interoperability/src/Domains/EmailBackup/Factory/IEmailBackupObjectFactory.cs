/*
 * Declares the email backup object factory, which builds EmailBackupSettings from a backup mode
 * and a TimeSpan frequency.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.EmailBackup.Model;
namespace Sytetor.Backup.Desktop.Interoperability.Domains.EmailBackup.Factory;

public interface IEmailBackupObjectFactory : IObjectFactory
{
    EmailBackupSettings CreateEmailBackupSettings(EmailBackupMode emailBackupMode,TimeSpan emailBackupFrequency);
}
