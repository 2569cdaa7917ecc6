using Sytetor.Backup.Desktop.Interoperability.Base.Factory;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Archive.Factories;

/// <summary>
/// Builds the archive domain's events; its implementation adds nothing to the shared base.
/// </summary>
public interface IArchiveEventFactory : IEventFactory
{
}
