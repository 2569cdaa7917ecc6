using Sytetor.Backup.Desktop.Interoperability.Base.Factory;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.EmailBackup.Factory;

/// <summary>
/// Builds the email backup domain's events; its implementation adds nothing to the shared base.
/// </summary>
public interface IEmailBackupEventFactory : IEventFactory
{
}
