using Sytetor.Backup.Desktop.Interoperability.Base.Factory;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Application.Factory;

/// <summary>
/// Object factory of the application manager domain.
/// </summary>
public interface IApplicationManagerObjectFactory : IObjectFactory
{
}
