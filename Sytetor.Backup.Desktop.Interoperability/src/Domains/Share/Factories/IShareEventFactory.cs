using Sytetor.Backup.Desktop.Interoperability.Base.Factory;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Share.Factories;

/// <summary>
/// Builds the share domain's events; its implementation adds nothing to the shared base.
/// </summary>
public interface IShareEventFactory : IEventFactory
{
}
