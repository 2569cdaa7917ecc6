using Sytetor.Backup.Desktop.Interoperability.Base.Factory;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Installation.Factory;

/// <summary>
/// Builds the installation domain's events; its implementation adds nothing to the shared base.
/// </summary>
public interface IInstallationEventFactory : IEventFactory
{
}
