/*
 * Extends the keyed entity with restoring volatile state from a source entity.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Base
{
    public interface IEntityWithVolatileState<out TKey, TEntity>
        : IEntity<TKey>
    {
        void RestoreVolatileState(TEntity source);
    }
}
