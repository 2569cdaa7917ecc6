/*
 * Gives the email backup domain an event factory with no members beyond the shared base.
 */
namespace Sytetor.Backup.Desktop.EmailBackup.Factory;

using Sytetor.Backup.Desktop.Interoperability.Base.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.EmailBackup.Factory;

public class EmailBackupEventFactory : EventFactory, IEmailBackupEventFactory;
