/*
 * Declares the email backup service message factory, adding no members to those inherited from
 * ServiceMessageFactory.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.EmailBackup.Factory;

namespace Sytetor.Backup.Desktop.EmailBackup.Factory
{
    public class EmailBackupMessageFactory : ServiceMessageFactory, IEmailBackupMessageFactory
    {
    }
}
