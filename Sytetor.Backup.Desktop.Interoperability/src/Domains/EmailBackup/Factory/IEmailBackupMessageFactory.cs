using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.EmailBackup.Factory;

/// <summary>
/// Builds the email backup domain's service requests and responses; its implementation adds nothing to the shared base.
/// </summary>
public interface IEmailBackupMessageFactory : IServiceMessageFactory
{
}
