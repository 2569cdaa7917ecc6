using Sytetor.Backup.Desktop.Interoperability.Base.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.RWDetection.Factory;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.RWDetection.Context;

/// <summary>
/// Context of the ransomware detection domain, tied to its object, message and event factories.
/// </summary>
public interface IRWDetectionServiceContext : IContext<IRWDetectionObjectFactory, IRWDetectionMessageFactory, IRWDetectionEventFactory>
{
}
