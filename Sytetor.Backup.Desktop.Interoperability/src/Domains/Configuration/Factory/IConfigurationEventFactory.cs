/*
 * Extends the general event factory with one method that builds a
 * ClientPolicyConfigurationChangedEvent from the raising object and the client policy before and
 * after the change.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model.Event;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Factory;

public interface IConfigurationEventFactory : IEventFactory
{
    /// <summary>
    /// Creates configuration changed event
    /// </summary>
    public ClientPolicyConfigurationChangedEvent CreateClientPolicyConfigurationChangedEvent(
        object source,
        ClientPolicy oldValue,
        ClientPolicy newValue
    );
}
