/*
 * Object factory of the share module, taking all its behavior from ObjectFactory and adding none.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.Share.Factories;

namespace Sytetor.Backup.Desktop.Share.Factories
{
    public class ShareObjectFactory : ObjectFactory, IShareObjectFactory
    {
        public ShareObjectFactory()
        {

        }
    }
}
