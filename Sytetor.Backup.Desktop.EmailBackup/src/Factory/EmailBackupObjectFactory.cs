/*
 * Extends the shared object factory with a builder for email backup settings.
 */
namespace Sytetor.Backup.Desktop.EmailBackup.Factory;

using Sytetor.Backup.Desktop.Interoperability.Base.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.EmailBackup.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.EmailBackup.Model;

public class EmailBackupObjectFactory : ObjectFactory, IEmailBackupObjectFactory
{
    /// <summary>
    /// Each call returns a new settings object holding the mode and frequency exactly as passed,
    /// with no validation of either.
    /// </summary>
    public EmailBackupSettings CreateEmailBackupSettings(EmailBackupMode emailBackupMode, TimeSpan emailBackupFrequency)
    {
        return new EmailBackupSettings
        {
            EmailBackupMode = emailBackupMode,
            EmailBackupFrequency = emailBackupFrequency
        };
    }
}
