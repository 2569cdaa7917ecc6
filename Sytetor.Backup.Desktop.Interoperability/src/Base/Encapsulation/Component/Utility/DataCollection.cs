/*
 * Wraps the lookup collection supplied at construction and exposes it unchanged through Lookup.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component.Utility
{
    public class DataCollection : IDataCollection
    {
        public DataCollection(ILookupCollection lookup)
        {
            Lookup = lookup;
        }

        /// <inheritdoc />
        public ILookupCollection Lookup { get; }
    }
}
