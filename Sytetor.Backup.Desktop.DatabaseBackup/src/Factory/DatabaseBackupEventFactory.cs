/*
 * Declares the database backup event factory, which takes all its behavior from EventFactory and
 * adds nothing.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Factory;

namespace Sytetor.Backup.Desktop.DatabaseBackup.Factory;

public class DatabaseBackupEventFactory : EventFactory, IDatabaseBackupEventFactory
{

}
