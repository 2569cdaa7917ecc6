using System.Linq.Expressions;

namespace Sytetor.Backup.Desktop.Interoperability.Base.Repository;

/// <summary>
/// Implementations hold resources that have to be disposed, synchronously or asynchronously.
/// </summary>
public interface IRepository<TEntity, in TKey> : IDisposable, IAsyncDisposable
{
    /// <summary>
    /// Gets the first record of the specified entity using the given predicate.
    /// </summary>
    /// <param name="predicate">The match predicate</param>
    /// <param name="navigationPropertyPathsToInclude">The navigation property paths to include. The result will have their values loaded.</param>
    /// <returns>A record</returns>
    public Task<TEntity> FirstOrDefaultAsync(Expression<Func<TEntity, bool>> predicate, params string[] navigationPropertyPathsToInclude);
    
    /// <summary>
    /// Gets all of the records of the specified entity lazily.
    /// </summary>
    /// <param name="navigationPropertyPathsToInclude">The navigation property paths to include. The result will have their values loaded.</param>
    /// <returns>Records</returns>
    public Task<IQueryable<TEntity>> GetAllLazyAsync(params string[] navigationPropertyPathsToInclude);
    
    /// <summary>
    /// Queries all of the records of the specified entity using the given predicate lazily.
    /// </summary>
    /// <param name="predicate">The match predicate</param>
    /// <param name="navigationPropertyPathsToInclude">The navigation property paths to include. The result will have their values loaded.</param>
    /// <returns>Matching records</returns>
    public Task<IQueryable<TEntity>> QueryLazyAsync(Expression<Func<TEntity, bool>> predicate, params string[] navigationPropertyPathsToInclude);

    /// <summary>
    /// Counts only the records that match the predicate.
    /// </summary>
    public Task<int> CountAsync(Expression<Func<TEntity, bool>> predicate);
    
    /// <summary>
    /// The two overloads differ only in whether the selector returns long or float, so the
    /// selector's type decides which one is called.
    /// </summary>
    public Task<long> SumAsync(Expression<Func<TEntity, long>> selector, Expression<Func<TEntity, bool>> predicate);

    public Task<float> SumAsync(Expression<Func<TEntity, float>> selector, Expression<Func<TEntity, bool>> predicate);
    
     /// <summary>
    /// Gets the record of the specified entity using the given ID.
    /// </summary>
    /// <param name="id">ID of the record</param>
    /// <param name="navigationPropertyPathsToInclude">The navigation property paths to include. The result will have their values loaded.</param>
    /// <returns>The record</returns>
    public Task<TEntity> GetAsync(TKey id, params string[] navigationPropertyPathsToInclude);
    
    /// <summary>
    /// Gets all of the records of the specified entity.
    /// </summary>
    /// <param name="navigationPropertyPathsToInclude">The navigation property paths to include. The result will have their values loaded.</param>
    /// <returns>Records</returns>
    public Task<IEnumerable<TEntity>> GetAllAsync(params string[] navigationPropertyPathsToInclude);
    
    /// <summary>
    /// Queries all of the records of the specified entity using the given predicate.
    /// </summary>
    /// <param name="predicate">The match predicate</param>
    /// <param name="navigationPropertyPathsToInclude">The navigation property paths to include. The result will have their values loaded.</param>
    /// <returns>Matching records</returns>
    public Task<IEnumerable<TEntity>> QueryAsync(Expression<Func<TEntity, bool>> predicate, params string[] navigationPropertyPathsToInclude);

    /// <summary>
    /// Creates a new record of the specified entity.
    /// </summary>
    /// <param name="entity">The entity to create</param>
    /// <returns></returns>
    public Task<TEntity> CreateAsync(TEntity entity);

    /// <summary>
    /// Create all of the given entities in the repository within a single transaction.
    /// </summary>
    /// <param name="entities">The entities to create</param>
    /// <returns></returns>
    public Task CreateRangeAsync(IEnumerable<TEntity> entities);

    /// <summary>
    /// Updates the specified record with the new values.
    /// </summary>
    /// <param name="entity">The entity contains the updated data</param>
    /// <returns></returns>
    public Task<TEntity> UpdateAsync(TEntity entity);
    
    /// <summary>
    /// Updates the specified record with the new values using the given configurator.
    /// </summary>
    /// <param name="entity">The entity contains the updated data</param>
    /// <param name="configurator">The configurator</param>
    /// <returns></returns>
    public Task<TEntity> UpdateAsync(TEntity entity, Action<DataManipulationOptions> configurator);

    /// <summary>
    /// Updates all of the given entities in the repository within a single transaction.
    /// </summary>
    /// <param name="entities">The entities to update</param>
    /// <returns></returns>
    public Task UpdateRangeAsync(IEnumerable<TEntity> entities);
    
    /// <summary>
    /// Updates all of the given entities using the given configurator in the repository within a single transaction.
    /// </summary>
    /// <param name="entities">The entities to update</param>
    /// <param name="configurator">The configurator</param>
    /// <returns></returns>
    public Task UpdateRangeAsync(IEnumerable<TEntity> entities, Action<DataManipulationOptions> configurator);

    /// <summary>
    /// The check action receives two entity instances, and it returns nothing, so it can only stop
    /// the update by throwing.
    /// </summary>
    public Task<TEntity> UpdateCheckedAsync(TEntity entity, Action<TEntity, TEntity> checkAction);

    public Task<TEntity> UpdateCheckedAsync(TEntity entity, Action<TEntity, TEntity> checkAction, Action<DataManipulationOptions> configurator);

    /// <summary>
    /// This is the range form of the checked update, applying the same check action to each entity
    /// in the set.
    /// </summary>
    public Task UpdateRangeCheckedAsync(IEnumerable<TEntity> entities, Action<TEntity, TEntity> checkAction);

    public Task UpdateRangeCheckedAsync(IEnumerable<TEntity> entities, Action<TEntity, TEntity> checkAction, Action<DataManipulationOptions> configurator);
        
    /// <summary>
    /// Deletes the specified record.
    /// </summary>
    /// <param name="id">ID of the record</param>
    /// <returns></returns>
    public Task<bool> DeleteAsync(TKey id);
    
    /// <summary>
    /// Deletes the specified record.
    /// </summary>
    /// <param name="entity"></param>
    /// <returns></returns>
    public Task<bool> DeleteAsync(TEntity entity);

    /// <summary>
    /// Deletes all loaded entities.
    /// </summary>
    /// <param name="entities">Entities to delete</param>
    public Task<bool> DeleteRangeAsync(IEnumerable<TEntity> entities);
}
