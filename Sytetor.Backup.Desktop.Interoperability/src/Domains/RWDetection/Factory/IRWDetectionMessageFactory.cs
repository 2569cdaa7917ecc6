using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.RWDetection.Factory;

/// <summary>
/// Builds the ransomware detection domain's service requests and responses; its implementation adds nothing to the shared base.
/// </summary>
public interface IRWDetectionMessageFactory : IServiceMessageFactory
{
}
