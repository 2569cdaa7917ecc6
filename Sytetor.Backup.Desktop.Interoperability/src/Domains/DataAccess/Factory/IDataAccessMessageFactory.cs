using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Factory;

/// <summary>
/// Builds the data access domain's service requests and responses; its implementation adds nothing to the shared base.
/// </summary>
public interface IDataAccessMessageFactory : IServiceMessageFactory
{
}
