/*
 * Message factory for the data-access area; it inherits ServiceMessageFactory unchanged and only
 * adds the IDataAccessMessageFactory interface.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Factory;

namespace Sytetor.Backup.Desktop.DataAccess.Context;
public class DataAccessMessageFactory : ServiceMessageFactory, IDataAccessMessageFactory
{
    public DataAccessMessageFactory()
    {
    }
}
