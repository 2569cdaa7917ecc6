using Sytetor.Backup.Desktop.Interoperability.Base.Repository;

namespace Sytetor.Backup.Desktop.Interoperability.Extensions;

/// <summary>
/// The value-returning form of the data entity repository scope: the repository is disposed after
/// the handler, and the handler's result is returned (the database backup components read lists
/// and counts this way).
/// </summary>
public static class DataEntityRepositoryScopeExtensions
{
    public static async Task<TResult> ScopeAsync<TEntity, TEntityKey, TResult>(this Func<IDataEntityRepository<TEntity, TEntityKey>> repositoryFactory, Func<IDataEntityRepository<TEntity, TEntityKey>, Task<TResult>> handlerAsync)
    {
        var repository = repositoryFactory();

        try
        {
            return await handlerAsync(repository);
        }
        finally
        {
            if (repository is not null) await repository.DisposeAsync();
        }
    }
}
