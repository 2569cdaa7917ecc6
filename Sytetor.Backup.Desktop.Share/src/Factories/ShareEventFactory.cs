/*
 * Event factory of the share module, taking all its behavior from EventFactory and adding none.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.Share.Factories;

namespace Sytetor.Backup.Desktop.Share.Factories
{
    public class ShareEventFactory : EventFactory, IShareEventFactory
    {
        public ShareEventFactory()
        {

        }
    }
}
