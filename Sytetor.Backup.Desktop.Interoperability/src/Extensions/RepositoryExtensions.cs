using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Lookup;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using System.Collections.Concurrent;


namespace Sytetor.Backup.Desktop.Interoperability.Extensions;

public static class RepositoryExtensions
{
   

    #region Repository Operation helper methods

    /// <exception cref="SqliteException"></exception>
    public static bool ThrowMF()
    {
        throw new SqliteException("dummy corruption", 5);
    }

    /// <summary>
    /// A dictionary that maps sql errors to retry period and durations
    /// <list type="bullet">
    ///     <item>SQLITE_CANTOPEN   (14) Unable to open the database file ; 500ms 10 retries</item>
    ///     <item>SQLITE_LOCKED     (6)  A table in the database is locked ; 500ms 10 retries</item>
    ///     <item>SQLITE_BUSY       (5)  The database file is locked (this error will only appear if the "Busy Timeout" option is specified) ; 500ms 10 retries</item>
    ///     <item>SQLITE_READONLY   (8)  Attempt to write a readonly database ; 500ms 10 retries</item>
    ///     <item>SQLITE_CORRUPT    (11) The database disk image is malformed ; 250ms 1 retries</item>
    ///     <item>SQLITE_IOERR      (10) Some kind of disk I/O error occurred ; 60sec 5 retries</item>
    /// </list>
    /// Error Id is the Key, Value is a tuple of Retry Period and Retry Count
    /// </summary>
    public static readonly Dictionary<int, (int retryPeriodMilliseconds, int retryCount)> SqliteErrorRetryPeriodMap = new()
    {
        { 5, (500, 10) },
        { 6, (500, 10) },
        { 14, (500, 10) },
        { 8, (500, 10) },
        { 11, (250, 1) },
        { 10, (60 * 1000, 5) }
    };

    /// <summary>
    /// Runs the handler until it succeeds or the failure is not retryable. Only a SqliteException
    /// (or a save failure that wraps one) whose code is in SqliteErrorRetryPeriodMap is retried,
    /// after that code's delay, up to its count; e.g. code 10 gets 5 retries a minute apart, so 6
    /// attempts in all.
    /// </summary>
    public static async Task ExecuteDatabaseActionAsync(this Func<Task> handler, Func<Exception, bool, Task>? errorHandler = null)
    {
        var retryNumber = 0;
        var errorOccurred = true;
        var willRetry = true;

        while (errorOccurred && willRetry)
        {
            await ExecuteAttemptAsync();
        }

        async Task ExecuteAttemptAsync()
        {
            try
            {
                await handler();

                errorOccurred = false;
            }

            catch (Exception exception)
            {
                errorOccurred = true;
                // Counted before the limit check, so a count of 10 allows 10 retries after the
                // first attempt; the 11th failure stops the loop.
                retryNumber++;

                // A save's SqliteException comes wrapped in the DbUpdateException of EF Core.
                if ((exception as SqliteException ?? exception.InnerException as SqliteException) is not { } sqliteException ||
                    !SqliteErrorRetryPeriodMap.TryGetValue(sqliteException.SqliteErrorCode,
                        out var specialHandlingRecord) || retryNumber > specialHandlingRecord.retryCount)
                {
 
                    if (errorHandler != null)
                    {
                        // The false flag tells the caller no further attempt follows; the
                        // exception is then rethrown to the caller.
                        await errorHandler(exception, false);
                    }

                    willRetry = false;
                    throw;
                }
                else
                {
                    if (errorHandler != null)
                    {
                        await errorHandler(exception, true);
                    }

                    // The wait applies only between attempts; a final failure returns without
                    // waiting.
                    await Task.Delay(specialHandlingRecord.retryPeriodMilliseconds);
                }

            }
        }

    }

    public static IEnumerable<TEntity> Scope<TEntity, TEntityKey>(this Func<IRepository<TEntity, TEntityKey>> repositoryFactory, Func<IRepository<TEntity, TEntityKey>, IEnumerable<TEntity>> handler)
    {
        return repositoryFactory.Scope(repository => Task.FromResult(handler(repository)));
    }

    public static IEnumerable<TEntity> Scope<TEntity, TEntityKey>(this Func<IRepository<TEntity, TEntityKey>> repositoryFactory, Func<IRepository<TEntity, TEntityKey>, Task<IEnumerable<TEntity>>> handlerAsync)
    {
        // Blocks the calling thread until the async scope finishes; this overload must not be used
        // where blocking on an async wait can deadlock.
        return repositoryFactory.ScopeAsync(async repository => await handlerAsync(repository)).ConfigureAwait(false).GetAwaiter().GetResult();
    }

    public static async Task<IEnumerable<TEntity>> ScopeAsync<TEntity, TEntityKey>(this Func<IRepository<TEntity, TEntityKey>> repositoryFactory, Func<IRepository<TEntity, TEntityKey>, IEnumerable<TEntity>> handler)
    {
        return await repositoryFactory.ScopeAsync(repository => Task.FromResult(handler(repository)));
    }

    /// <summary>
    /// The last failure is thrown once no attempt is left.
    /// </summary>
    public static async Task<IEnumerable<TEntity>> ScopeAsync<TEntity, TEntityKey>(this Func<IRepository<TEntity, TEntityKey>> repositoryFactory, Func<IRepository<TEntity, TEntityKey>, Task<IEnumerable<TEntity>>> handlerAsync)
    {
        var repository = repositoryFactory();
        IEnumerable<TEntity> result = null;

        await ExecuteDatabaseActionAsync(async () =>
        {

            result = await handlerAsync(repository);
        }, (exception, willRetry) =>
        {
            // The repository that failed is dropped so the retry works with a fresh one from the
            // factory; the handler closure reads the replaced variable on its next run.
            repository.Dispose(); //dispose it and let the next action start

            if (willRetry)
            {
                repository = repositoryFactory();
            }

            return Task.CompletedTask;
        });

        try
        {
            // Disposes the repository of the attempt that succeeded; an exception from disposing
            // is swallowed here.
            repository.Dispose();
        }
        catch (Exception ex) { }

        return result;
    }

    public static void Scope<TEntity, TEntityKey>(this Func<IDataEntityRepository<TEntity, TEntityKey>> repositoryFactory, Action<IDataEntityRepository<TEntity, TEntityKey>> handler)
    {
        repositoryFactory.Scope(repository =>
        {
            handler(repository);
            return Task.CompletedTask;
        });
    }

    /// <summary>
    /// Blocks on the handler; an exception from it surfaces wrapped in an AggregateException, and
    /// the repository is still disposed by the using.
    /// </summary>
    public static void Scope<TEntity, TEntityKey>(this Func<IDataEntityRepository<TEntity, TEntityKey>> repositoryFactory, Func<IDataEntityRepository<TEntity, TEntityKey>, Task> handlerAsync)
    {
        using var repository = repositoryFactory();

        handlerAsync(repository).Wait();
    }

    public static async Task ScopeAsync<TEntity, TEntityKey>(this Func<IDataEntityRepository<TEntity, TEntityKey>> repositoryFactory, Action<IDataEntityRepository<TEntity, TEntityKey>> handler)
    {
        await repositoryFactory.ScopeAsync(repository =>
        {
            handler(repository);
            return Task.CompletedTask;
        });
    }

    /// <summary>
    /// Unlike the enumerable overloads, this one has no retry; exceptions from the handler
    /// propagate after the repository is disposed.
    /// </summary>
    public static async Task ScopeAsync<TEntity, TEntityKey>(this Func<IDataEntityRepository<TEntity, TEntityKey>> repositoryFactory, Func<IDataEntityRepository<TEntity, TEntityKey>, Task> handlerAsync)
    {
        var repository = repositoryFactory();

        try
        {
            await handlerAsync(repository);
        }
        finally
        {
            if (repository is not null) await repository.DisposeAsync();
        }
    }

    /// <summary>
    /// As above, handing on the handler's result.
    /// </summary>
    public static async Task<TResult> ScopeAsync<TEntity, TEntityKey, TResult>(this Func<IDataEntityRepository<TEntity, TEntityKey>> repositoryFactory, Func<IDataEntityRepository<TEntity, TEntityKey>, Task<TResult>> handlerAsync)
    {
        var result = default(TResult);
        await repositoryFactory.ScopeAsync(async repository => { result = await handlerAsync(repository); });
        return result!;
    }
    #endregion

    #region Shared by repository implementations

    /// <summary>
    /// Per entity CLR type, the names of string properties registered through
    /// HasDefaultUpdateIgnorance.
    /// </summary>
    public static readonly ConcurrentDictionary<Type, IEnumerable<string>> EntityUpdateIgnoranceDictionary = new();

    public static PropertyBuilder<string> HasDefaultUpdateIgnorance(this PropertyBuilder<string> propertyBuilder)
    {
        // The inner list is not thread-safe even though the outer dictionary is; registrations for
        // one type are expected to run on a single thread during model building.
        var entityDict = EntityUpdateIgnoranceDictionary.GetOrAdd(propertyBuilder.Metadata.DeclaringEntityType.ClrType, type => new List<string>());

        // Skips duplicates so building the model again does not add a property name twice.
        if (!entityDict.Contains(propertyBuilder.Metadata.Name))
        {
            (entityDict as List<string>)?.Add(propertyBuilder.Metadata.Name);
        }

        return propertyBuilder;
    }

    public static async Task<Lookup> GetLookupAsync<TLookupEnumeration>(this IDataEntityRepository<Lookup, long> lookupRepository, LookupGroup lookupGroup, TLookupEnumeration lookupEnumeration)
    {
        // Matches EnumerationKey case-insensitively against the enumeration name; returns null
        // when no lookup row matches.
        return (await lookupRepository.QueryAsync(lkp => lkp.GroupId == (long)lookupGroup && lkp.EnumerationKey.ToLower() == lookupEnumeration.ToString().ToLowerInvariant())).FirstOrDefault();
    }

    /// <summary>
    /// A numeric Value takes precedence over the key name; a null lookup or unparsable values yield
    /// default(TEnumeration).
    /// </summary>
    public static TEnumeration AsEnumeration<TEnumeration>(this Lookup lookup) where TEnumeration : struct, Enum
    {
        return int.TryParse(lookup?.Value, out var intValue)
            ? intValue.ConvertTo<TEnumeration>()
            : (Enum.TryParse<TEnumeration>(lookup?.EnumerationKey, out var enumValue) ? enumValue : default);
    }

    #endregion

}
