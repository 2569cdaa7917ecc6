using System.Collections.Concurrent;
using System.Linq.Expressions;
using Autofac;
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component.Tools;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component.Utility;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Base;
using Sytetor.Backup.Desktop.Interoperability.EventDispatcher;

namespace Sytetor.Backup.Desktop.Tests.TaskScheduling;

/// <summary>
/// The shared registrations the agent's Startup makes for every module (configuration, runtime,
/// service store, data collection, mapper, logging), with two test doubles: an in-memory
/// repository in place of the SQLite one and a publisher that records what is published.
/// </summary>
public static class AgentHost
{
    /// <summary>
    /// The host's container is process-wide (StaticContext, the default Quartz scheduler), so the
    /// tests that build one run one after another.
    /// </summary>
    public const string Collection = "Agent container";

    public static ContainerBuilder CreateBuilder(RecordingPublisher publisher)
    {
        var builder = new ContainerBuilder();
        builder.RegisterType<GlobalConfiguration>().As<IGlobalConfiguration>().SingleInstance();
        builder.RegisterType<RuntimeInfo>().As<IRuntimeInfo>().SingleInstance();
        builder.RegisterType<ServiceStore>().As<IServiceStore>().SingleInstance();
        builder.RegisterType<DataCollection>().As<IDataCollection>().SingleInstance();
        builder.RegisterType<LookupCollection>().As<ILookupCollection>().SingleInstance();
        builder.RegisterInstance(new MapperConfiguration(_ => { }).CreateMapper()).As<IMapper>();
        builder.RegisterInstance(NullLoggerFactory.Instance).As<ILoggerFactory>();
        builder.RegisterGeneric(typeof(NullLogger<>)).As(typeof(ILogger<>)).SingleInstance();
        builder.RegisterGeneric(typeof(InMemoryRepository<,>)).As(typeof(IDataEntityRepository<,>)).As(typeof(IRepository<,>)).SingleInstance();
        builder.RegisterInstance(publisher).As<IPublisher>();
        builder.RegisterBuildCallback(scope => StaticContext.AutofacServiceProvider = scope);
        return builder;
    }
}

public class RecordingPublisher : IPublisher
{
    public ConcurrentQueue<(object Event, string Topic)> Published { get; } = new();

    public Task PublishAsync<TEvent>(TEvent @event, string topicName, Action<Exception>? onError = null) where TEvent : IEvent
    {
        Published.Enqueue((@event, topicName));
        return Task.CompletedTask;
    }
}

/// <summary>Keeps entities in memory by id; only the calls the tested parts make are served.</summary>
public class InMemoryRepository<TEntity, TKey> : IDataEntityRepository<TEntity, TKey> where TEntity : BaseEntity<TKey>
{
    private readonly ConcurrentDictionary<TKey, TEntity> _items = new();
    private long _lastId;

    public Task<TEntity> CreateAsync(TEntity entity)
    {
        entity.Id = (TKey)Convert.ChangeType(Interlocked.Increment(ref _lastId), typeof(TKey));
        _items[entity.Id] = entity;
        return Task.FromResult(entity);
    }

    public Task<TEntity> UpdateAsync(TEntity entity)
    {
        _items[entity.Id] = entity;
        return Task.FromResult(entity);
    }

    public Task<TEntity> GetAsync(TKey id, params string[] navigationPropertyPathsToInclude) => Task.FromResult(_items.GetValueOrDefault(id));
    public Task<IEnumerable<TEntity>> GetAllAsync(params string[] navigationPropertyPathsToInclude) => Task.FromResult<IEnumerable<TEntity>>(_items.Values.ToList());
    public Task<IEnumerable<TEntity>> QueryAsync(Expression<Func<TEntity, bool>> predicate, params string[] navigationPropertyPathsToInclude) => Task.FromResult<IEnumerable<TEntity>>(_items.Values.Where(predicate.Compile()).ToList());
    public Task<TEntity> FirstOrDefaultAsync(Expression<Func<TEntity, bool>> predicate, params string[] navigationPropertyPathsToInclude) => Task.FromResult(_items.Values.FirstOrDefault(predicate.Compile()));
    public Task<bool> DeleteAsync(TKey id) => Task.FromResult(_items.TryRemove(id, out _));
    public Task<bool> DeleteAsync(TEntity entity) => DeleteAsync(entity.Id);

    public Task<IQueryable<TEntity>> GetAllLazyAsync(params string[] navigationPropertyPathsToInclude) => throw new NotSupportedException();
    public Task<IQueryable<TEntity>> QueryLazyAsync(Expression<Func<TEntity, bool>> predicate, params string[] navigationPropertyPathsToInclude) => throw new NotSupportedException();
    public Task<int> CountAsync(Expression<Func<TEntity, bool>> predicate) => throw new NotSupportedException();
    public Task<long> SumAsync(Expression<Func<TEntity, long>> selector, Expression<Func<TEntity, bool>> predicate) => throw new NotSupportedException();
    public Task<float> SumAsync(Expression<Func<TEntity, float>> selector, Expression<Func<TEntity, bool>> predicate) => throw new NotSupportedException();
    public Task CreateRangeAsync(IEnumerable<TEntity> entities) => throw new NotSupportedException();
    public Task<TEntity> UpdateAsync(TEntity entity, Action<DataManipulationOptions> configurator) => UpdateAsync(entity);
    public Task UpdateRangeAsync(IEnumerable<TEntity> entities) => throw new NotSupportedException();
    public Task UpdateRangeAsync(IEnumerable<TEntity> entities, Action<DataManipulationOptions> configurator) => throw new NotSupportedException();
    public Task<TEntity> UpdateCheckedAsync(TEntity entity, Action<TEntity, TEntity> checkAction) => throw new NotSupportedException();
    public Task<TEntity> UpdateCheckedAsync(TEntity entity, Action<TEntity, TEntity> checkAction, Action<DataManipulationOptions> configurator) => throw new NotSupportedException();
    public Task UpdateRangeCheckedAsync(IEnumerable<TEntity> entities, Action<TEntity, TEntity> checkAction) => throw new NotSupportedException();
    public Task UpdateRangeCheckedAsync(IEnumerable<TEntity> entities, Action<TEntity, TEntity> checkAction, Action<DataManipulationOptions> configurator) => throw new NotSupportedException();
    public Task<bool> DeleteRangeAsync(IEnumerable<TEntity> entities) => throw new NotSupportedException();
    public Task<int> ExecuteSqlCommandAsync(string commandText, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    public Task<IQueryable<TResult>> ExecuteSqlQueryAsync<TResult>(string query, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    public Task<bool> CommitJournalChangesAsync(DbContext databaseContext = default) => throw new NotSupportedException();
    public void Dispose() { }
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
