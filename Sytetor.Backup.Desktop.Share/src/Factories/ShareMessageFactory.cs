/*
 * Message factory of the share module, taking all its behavior from ServiceMessageFactory and
 * adding none.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Share.Factories;

namespace Sytetor.Backup.Desktop.Share.Factories
{
    public class ShareMessageFactory : ServiceMessageFactory, IShareMessageFactory
    {
        public ShareMessageFactory()
        {

        }
    }
}
