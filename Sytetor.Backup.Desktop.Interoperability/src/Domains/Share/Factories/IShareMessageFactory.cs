using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Share.Factories;

/// <summary>
/// Builds the share domain's service requests and responses; its implementation adds nothing to the shared base.
/// </summary>
public interface IShareMessageFactory : IServiceMessageFactory
{
}
