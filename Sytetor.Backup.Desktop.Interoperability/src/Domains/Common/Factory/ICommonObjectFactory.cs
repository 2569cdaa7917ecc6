using Sytetor.Backup.Desktop.Interoperability.Base.Factory;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Common.Factory;

/// <summary>
/// Builds the domain's value objects; the shared ones come from IObjectFactory.
/// </summary>
public interface ICommonObjectFactory : IObjectFactory
{
}
