/*
 * Event factory for the data-access area, adding nothing to EventFactory beyond the
 * IDataAccessEventFactory interface.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Factory;

namespace Sytetor.Backup.Desktop.DataAccess.Context;

public class DataAccessEventFactory : EventFactory, IDataAccessEventFactory
{
    public DataAccessEventFactory()
    {
    }
}
