/*
 * Supplies the communication layer's event factory, which declares no members and inherits
 * everything from EventFactory.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Factory;

namespace Sytetor.Backup.Desktop.Communication.Factory
{
    public class CommunicationEventFactory : EventFactory, ICommunicationEventFactory, IEventFactory
    {
        public CommunicationEventFactory()
        {
        }
    }
}
