using Sytetor.Backup.Desktop.Interoperability.Base.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Archive.Factories;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Archive.Contexts;

/// <summary>
/// Context of the archive domain, tied to its object, message and event factories.
/// </summary>
public interface IArchiveContext : IContext<IArchiveObjectFactory, IArchiveMessageFactory, IArchiveEventFactory>
{
}
