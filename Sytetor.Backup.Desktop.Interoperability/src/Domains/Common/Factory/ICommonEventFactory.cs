using Sytetor.Backup.Desktop.Interoperability.Base.Factory;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Common.Factory;

/// <summary>
/// Builds the domain's change and stateful events.
/// </summary>
public interface ICommonEventFactory : IEventFactory
{
}
