using System.Linq.Expressions;
using Autofac;
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Sytetor.Backup.Desktop.DatabaseBackup.Component;
using Sytetor.Backup.Desktop.DatabaseBackup.Context;
using Sytetor.Backup.Desktop.DatabaseBackup.Factory;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component.Tools;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component.Utility;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Tools;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Service;
using Sytetor.Backup.Desktop.Interoperability.EventDispatcher;

namespace Sytetor.Backup.Desktop.Tests.DatabaseBackup;

/// <summary>
/// The test servers .ci/databases.sh starts (MariaDB and PostgreSQL on 127.0.0.1), read from the
/// same environment variables with the same defaults.
/// </summary>
public static class TestDatabases
{
    public static string User => Environment.GetEnvironmentVariable("SYTETOR_TEST_DB_USER") ?? "sytetor_test";
    public static string Password => Environment.GetEnvironmentVariable("SYTETOR_TEST_DB_PASSWORD") ?? "sytetor_test_pw";
    public static string Name => Environment.GetEnvironmentVariable("SYTETOR_TEST_DB_NAME") ?? "sytetor_test_db";
    public static string MariaDbAddress => Environment.GetEnvironmentVariable("SYTETOR_TEST_MARIADB_ADDRESS") ?? "127.0.0.1:3306";
    public static string PostgresAddress => Environment.GetEnvironmentVariable("SYTETOR_TEST_POSTGRES_ADDRESS") ?? "127.0.0.1";

    public static DatabaseConnectionInfo Connection(DatabaseServerType serverType, string? password = null) => new()
    {
        ServerType = serverType,
        ServerAddress = serverType == DatabaseServerType.Postgre ? PostgresAddress : MariaDbAddress,
        UserName = User,
        Password = password ?? Password
    };
}

/// <summary>
/// Keeps entities in memory by their Id (a new entity gets the next id).
/// </summary>
public class InMemoryRepository<TEntity, TKey> : IDataEntityRepository<TEntity, TKey> where TEntity : class
{
    private readonly List<TEntity> _entities = [];
    private long _nextId;

    private static long IdOf(TEntity entity) => Convert.ToInt64(typeof(TEntity).GetProperty("Id")!.GetValue(entity));

    private TEntity Store(TEntity entity)
    {
        lock (_entities)
        {
            if (IdOf(entity) == 0) typeof(TEntity).GetProperty("Id")!.SetValue(entity, Convert.ChangeType(++_nextId, typeof(TEntity).GetProperty("Id")!.PropertyType));
            _entities.RemoveAll(e => IdOf(e) == IdOf(entity));
            _entities.Add(entity);
            return entity;
        }
    }

    private IQueryable<TEntity> All { get { lock (_entities) return _entities.ToList().AsQueryable(); } }

    public Task<TEntity> FirstOrDefaultAsync(Expression<Func<TEntity, bool>> predicate, params string[] navigationPropertyPathsToInclude) => Task.FromResult(All.FirstOrDefault(predicate))!;
    public Task<IQueryable<TEntity>> GetAllLazyAsync(params string[] navigationPropertyPathsToInclude) => Task.FromResult(All);
    public Task<IQueryable<TEntity>> QueryLazyAsync(Expression<Func<TEntity, bool>> predicate, params string[] navigationPropertyPathsToInclude) => Task.FromResult(All.Where(predicate));
    public Task<int> CountAsync(Expression<Func<TEntity, bool>> predicate) => Task.FromResult(All.Count(predicate));
    public Task<long> SumAsync(Expression<Func<TEntity, long>> selector, Expression<Func<TEntity, bool>> predicate) => Task.FromResult(All.Where(predicate).Sum(selector));
    public Task<float> SumAsync(Expression<Func<TEntity, float>> selector, Expression<Func<TEntity, bool>> predicate) => Task.FromResult(All.Where(predicate).Sum(selector));
    public Task<TEntity> GetAsync(TKey id, params string[] navigationPropertyPathsToInclude) => Task.FromResult(All.FirstOrDefault(e => IdOf(e) == Convert.ToInt64(id)))!;
    public Task<IEnumerable<TEntity>> GetAllAsync(params string[] navigationPropertyPathsToInclude) => Task.FromResult<IEnumerable<TEntity>>(All.ToList());
    public Task<IEnumerable<TEntity>> QueryAsync(Expression<Func<TEntity, bool>> predicate, params string[] navigationPropertyPathsToInclude) => Task.FromResult<IEnumerable<TEntity>>(All.Where(predicate).ToList());
    public Task<TEntity> CreateAsync(TEntity entity) => Task.FromResult(Store(entity));
    public Task CreateRangeAsync(IEnumerable<TEntity> entities) { foreach (var e in entities) Store(e); return Task.CompletedTask; }
    public Task<TEntity> UpdateAsync(TEntity entity) => Task.FromResult(Store(entity));
    public Task<TEntity> UpdateAsync(TEntity entity, Action<DataManipulationOptions> configurator) => UpdateAsync(entity);
    public Task UpdateRangeAsync(IEnumerable<TEntity> entities) => CreateRangeAsync(entities);
    public Task UpdateRangeAsync(IEnumerable<TEntity> entities, Action<DataManipulationOptions> configurator) => CreateRangeAsync(entities);
    public Task<TEntity> UpdateCheckedAsync(TEntity entity, Action<TEntity, TEntity> checkAction) => UpdateAsync(entity);
    public Task<TEntity> UpdateCheckedAsync(TEntity entity, Action<TEntity, TEntity> checkAction, Action<DataManipulationOptions> configurator) => UpdateAsync(entity);
    public Task UpdateRangeCheckedAsync(IEnumerable<TEntity> entities, Action<TEntity, TEntity> checkAction) => CreateRangeAsync(entities);
    public Task UpdateRangeCheckedAsync(IEnumerable<TEntity> entities, Action<TEntity, TEntity> checkAction, Action<DataManipulationOptions> configurator) => CreateRangeAsync(entities);
    public Task<bool> DeleteAsync(TKey id) { lock (_entities) return Task.FromResult(_entities.RemoveAll(e => IdOf(e) == Convert.ToInt64(id)) > 0); }
    public Task<bool> DeleteAsync(TEntity entity) { lock (_entities) return Task.FromResult(_entities.Remove(entity)); }
    public Task<bool> DeleteRangeAsync(IEnumerable<TEntity> entities) { foreach (var e in entities.ToList()) DeleteAsync(e); return Task.FromResult(true); }
    public Task<int> ExecuteSqlCommandAsync(string commandText, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    public Task<IQueryable<TResult>> ExecuteSqlQueryAsync<TResult>(string query, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    public Task<bool> CommitJournalChangesAsync(DbContext databaseContext = default!) => Task.FromResult(true);
    public void Dispose() { }
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
