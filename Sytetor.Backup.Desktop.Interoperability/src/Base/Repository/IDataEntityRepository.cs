using Microsoft.EntityFrameworkCore;

namespace Sytetor.Backup.Desktop.Interoperability.Base.Repository;

/// <summary>
/// Adds raw SQL and journal commits on top of the generic repository.
/// </summary>
public interface IDataEntityRepository<TEntity, in TKey> : IRepository<TEntity, TKey>
{
    /// <summary>
    /// Executes the specified raw SQL command asynchronously.
    /// </summary>
    /// <param name="commandText"></param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>The number of rows affected</returns>
    public Task<int> ExecuteSqlCommandAsync(string commandText, CancellationToken cancellationToken = default);

    /// <summary>
    /// Executes the specified raw SQL query asynchronously.
    /// </summary>
    /// <param name="query"></param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <typeparam name="TResult">Query result type</typeparam>
    /// <returns>The result of the query execution</returns>
    public Task<IQueryable<TResult>> ExecuteSqlQueryAsync<TResult>(string query, CancellationToken cancellationToken = default);

    /// <summary>
    /// Commits the journal changes for the underlying <see cref="DbContext"/>, or throws an
    /// <see cref="ArgumentException"/> if the underlying <see cref="DbContext"/> is not transactional.
    /// </summary>
    /// <param name="databaseContext">The specified <see cref="DbContext"/>, or null if the repository has
    /// an inherent database context.</param>
    public Task<bool> CommitJournalChangesAsync(DbContext databaseContext = default);
}
