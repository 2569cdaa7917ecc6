using Sytetor.Backup.Desktop.Interoperability.Base.Factory;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.RWDetection.Factory;

/// <summary>
/// Builds the ransomware detection domain's events; its implementation adds nothing to the shared base.
/// </summary>
public interface IRWDetectionEventFactory : IEventFactory
{
}
