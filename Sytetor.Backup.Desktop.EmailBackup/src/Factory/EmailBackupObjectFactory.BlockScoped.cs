/*
 * Builds email backup model objects on top of the base ObjectFactory.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.EmailBackup.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.EmailBackup.Model;

namespace Sytetor.Backup.Desktop.EmailBackup.Factory
{
    public class EmailBackupObjectFactory : ObjectFactory, IEmailBackupObjectFactory
    {
        /// <summary>
        /// Copies both arguments into a new settings object as given, without validating the mode
        /// or frequency.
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
}
