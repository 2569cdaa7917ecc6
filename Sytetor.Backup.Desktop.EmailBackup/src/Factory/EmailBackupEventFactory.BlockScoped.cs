/*
 * Declares the email backup event factory, adding no members to those inherited from EventFactory.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.EmailBackup.Factory;

namespace Sytetor.Backup.Desktop.EmailBackup.Factory
{
    public class EmailBackupEventFactory : EventFactory, IEmailBackupEventFactory
    {
    }
}
