using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Archive.Factories;

/// <summary>
/// Builds the archive domain's service requests and responses; its implementation adds nothing to the shared base.
/// </summary>
public interface IArchiveMessageFactory : IServiceMessageFactory
{
}
