using Sytetor.Backup.Desktop.Interoperability.Base.Factory;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Factory;

/// <summary>
/// Builds the data access domain's events; its implementation adds nothing to the shared base.
/// </summary>
public interface IDataAccessEventFactory : IEventFactory
{
}
