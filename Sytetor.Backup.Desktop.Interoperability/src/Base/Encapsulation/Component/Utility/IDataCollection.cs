/*
 * Data store of a context, offering only a lookup collection.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component.Utility
{
    public interface IDataCollection
    {
        public ILookupCollection Lookup { get; }
    }
}
