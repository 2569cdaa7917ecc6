using Sytetor.Backup.Desktop.Interoperability.Base.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.EmailBackup.Factory;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.EmailBackup.Context;

/// <summary>
/// Context of the email backup domain, tied to its object, message and event factories.
/// </summary>
public interface IEmailBackupContext : IContext<IEmailBackupObjectFactory, IEmailBackupMessageFactory, IEmailBackupEventFactory>
{
}
