using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Module;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.RWDetection;

/// <summary>
/// The ransomware detection module, as the application's module manager starts, stops and registers it.
/// </summary>
public interface IRWDetectionModule : IModule
{
}
