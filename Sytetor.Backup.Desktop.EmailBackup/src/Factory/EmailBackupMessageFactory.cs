/*
 * Gives the email backup domain a service message factory that defines no members beyond its base.
 */
namespace Sytetor.Backup.Desktop.EmailBackup.Factory;

using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.EmailBackup.Factory;

public class EmailBackupMessageFactory : ServiceMessageFactory, IEmailBackupMessageFactory;
