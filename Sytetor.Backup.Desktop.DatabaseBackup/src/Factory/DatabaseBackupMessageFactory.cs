/*
 * Declares the database backup message factory, which takes all its behavior from
 * ServiceMessageFactory and adds no members.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Factory;

namespace Sytetor.Backup.Desktop.DatabaseBackup.Factory;

public class DatabaseBackupMessageFactory : ServiceMessageFactory, IDatabaseBackupMessageFactory
{

}
