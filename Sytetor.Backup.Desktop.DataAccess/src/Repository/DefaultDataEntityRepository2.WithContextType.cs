using Autofac;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Base;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Sytetor.Backup.Desktop.DataAccess.Repository
{
	/// <summary>
	/// A default data repository implementation to be used by the application internally.
	/// </summary>
	/// <typeparam name="TDatabaseContext">A valid entity framework database context type</typeparam>
	/// <typeparam name="TEntity">A valid entity framework entity type.</typeparam>
	/// <typeparam name="TKey">The type of the entity (entity's Id property) identifier.</typeparam>
	public class DefaultDataEntityRepository2<TEntity, TKey, TDatabaseContext> : Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component.ComponentBase, IDataEntityRepository<TEntity, TKey>
	where TEntity : class, IEntity<TKey>
	where TDatabaseContext : Sytetor.Backup.Desktop.DataAccess.DatabaseContext.DefaultDbContext, new()
	{
		private readonly ILifetimeScope _lifetimeScope;

		//shared state objects
		private TDatabaseContext _dbContext;

		/// <summary>
		/// Initializes a new instance of <see cref="DefaultDataEntityRepository2{TEntity, TKey, TDatabaseContext}"/>
		/// </summary>
		/// <param name="lifetimeScope"></param>
		/// <param name="defaultDataManipulationOptions"></param>
		protected DefaultDataEntityRepository2(ILifetimeScope lifetimeScope, DataManipulationOptions defaultDataManipulationOptions)
		{
			_lifetimeScope = lifetimeScope;
			DefaultDataManipulationOptions = defaultDataManipulationOptions;
		}

		/// <summary>
		/// Gets the default data manipulation options.
		/// </summary>
		public DataManipulationOptions DefaultDataManipulationOptions { get; }

		/// <summary>
		/// Gets whether to enable entity state tracking by the defined entity framework database context.
		/// </summary>
		protected virtual bool EntityStateTrackingEnabled { get; set; } = false;

		/// <summary>
		/// Gets the logger by an internal usage.
		/// </summary>
		protected Microsoft.Extensions.Logging.ILogger Logger => _logger ??= (Microsoft.Extensions.Logging.ILogger)_lifetimeScope.Resolve(typeof(Microsoft.Extensions.Logging.ILogger<>).MakeGenericType(GetType()));
		private Microsoft.Extensions.Logging.ILogger _logger;

		private async Task<int> CommitAsync(TDatabaseContext dbContext, DbSet<TEntity> dbSet, bool saveChangesBeforeWipe)
		{
			// SaveChanges is called with a non-cancellable token, so a pending commit cannot be
			// cut off halfway. With a null context nothing is saved and the count is 0.
			var changeCount = saveChangesBeforeWipe ? await (dbContext?.SaveChangesAsync(new System.Threading.CancellationToken(false)) ?? Task.FromResult(0)) : 0;
			// The tracker and the local view are cleared after saving, so later calls start
			// without stale tracked instances.
			dbContext?.ChangeTracker.Clear();
			dbSet?.Local.Clear();

			return changeCount;
		}

		protected virtual async Task<TOut> EnqueueDatabaseAccessAsync<TOut>(DataAccessMode accessMode, Func<TDatabaseContext, DbSet<TEntity>, Task<TOut>> handler, bool keepContextAlive = false, bool useNewContext = false)
		{
			// Access modes are ordered, so a read-write request is refused while the work mode is
			// read-only. The caller then gets default(TOut): null, false or 0.
			if ((int)accessMode > (int)IRuntimeInfo.DataRepositoriesWorkModeS)
			{
				Logger.LogDebug("Data access declined as requested data access mode ({AccessMode}) is higher than the current work mode ({DataRepositoriesWorkModeS})", accessMode, IRuntimeInfo.DataRepositoriesWorkModeS);
				return default;
			}

			TOut handlerResult;
			TDatabaseContext dbContext;
			DbSet<TEntity> dbSet;

			handlerResult = default;

			dbContext = new TDatabaseContext();
			// Only the latest kept-alive context is stored. An earlier one left in the field is
			// overwritten without being disposed here.
			if (keepContextAlive)
			{
				_dbContext = dbContext;
			}

			dbSet = dbContext.Set<TEntity>();
			// InitializeIfNeeded is run once on the first context only. A context created on a
			// retry is not initialized this way.
			dbContext.InitializeIfNeeded(EntityStateTrackingEnabled);

			try
			{
				await RepositoryExtensions.ExecuteDatabaseActionAsync(
					async () =>
					{
						// The result is captured before CommitAsync and disposal, so it is still
						// returned even though the context is gone afterwards.
						handlerResult = await handler(dbContext, dbSet);
						//set result before the context is disposed of.

						await CommitAsync(dbContext, dbSet, true);
					},
					async (exception, willRetry) =>
					{
						// On a retry the failed context is replaced with a fresh one and the set
						// is taken from it. Without that, the next attempt would run against a
						// disposed or conflicting context.
						if (willRetry)
						{
							//the access action failed, but will be retried. create a new context instance
							//to avoid conflicts like the dbcontext will be disposed of as well by the access function

							dbContext?.Dispose();
							dbContext = new TDatabaseContext();
							// A kept-alive context also has to be swapped in the field, or the
							// disposal list would hold the discarded instance.
							if (keepContextAlive)
							{
								_dbContext = dbContext;
							}

							dbSet = dbContext.Set<TEntity>();
						}

						await Task.CompletedTask;
					}
				);
			}
			finally
			{
				// A context that is kept alive is left open, because the returned IQueryable still
				// needs it. It is released later through GetDisposableResources.
				if (!keepContextAlive && dbContext != null)
				{
					await dbContext.DisposeAsync();
				}
			}

			return handlerResult;
		}

		/// <summary>
		/// Outputs all available disposable resources.
		/// </summary>
		/// <returns></returns>
		protected override IEnumerable<object> GetDisposableResources()
		{
			// The array may hold null when no context was ever kept alive.
			return new object[] { _dbContext };
		}
		/// <summary>
		/// Releases the references to all disposable resources.
		/// </summary>
		protected override void ReleaseReferencesToDisposableResources()
		{
			_dbContext = null!;
		}

		/// <summary>
		/// Includes all navigational properties of an entity.
		/// </summary>
		/// <param name="dbSet">The database set containing the entity to get the id from.</param>
		/// <param name="navigationPropertyPaths">Lower-/uppercase entity navigation properties to include; See <see cref="Microsoft.EntityFrameworkCore.EntityFrameworkQueryableExtensions.Include{T, TProperty}(Microsoft.EntityFrameworkCore.Query.IIncludableQueryable{T, System.Collections.Generic.IEnumerable{TProperty}}, System.Linq.Expressions.Expression{Func{T, TProperty}})"/></param>
		protected virtual IQueryable<TEntity> IncludeNavigationProperties(IQueryable<TEntity> dbSet, params string[] navigationPropertyPaths)
		{
			// Each path adds one Include. An empty array returns the query unchanged.
			navigationPropertyPaths.ForEach(
				(string navigationPropertyPath) =>
				{
					dbSet = dbSet.Include(navigationPropertyPath);
				}
			);

			return dbSet;
		}

		/// <summary>
		/// The default internal delegate for <see cref="DataManipulationOptions"/> configurators.
		/// </summary>
		/// /// <inheritdoc cref="DataManipulationOptions.OptionsConfigurator"/>
		protected virtual void DefaultDataManipulationOptionsConfigurator(DataManipulationOptions options)
		{
			options.SaveChanges = this.DefaultDataManipulationOptions.SaveChanges;
			options.UpdateReferencedEntities = this.DefaultDataManipulationOptions.UpdateReferencedEntities;

			options.UseNewContextInstance = this.DefaultDataManipulationOptions.UseNewContextInstance;
			options.KeepConnectionAlive = this.DefaultDataManipulationOptions.KeepConnectionAlive;
			options.TrackEntityState = this.DefaultDataManipulationOptions.TrackEntityState;

			options.DefaultPropertyIgnoranceEnabled = this.DefaultDataManipulationOptions.DefaultPropertyIgnoranceEnabled;
			options.PropertiesToIgnore = this.DefaultDataManipulationOptions.PropertiesToIgnore;
		}

		#region PUBLIC INTERFACE

		/// <inheritdoc cref="IDataEntityRepository{TEntity, TKey}.GetAsync(TKey, string[])"/>
		public virtual async Task<TEntity> GetAsync(TKey id, params string[] navigationPropertyPathsToInclude)
		{
			return await EnqueueDatabaseAccessAsync(
				DataAccessMode.Read,
				async (TDatabaseContext dbContext, DbSet<TEntity> dbSet) =>
				{
					// AsNoTracking means the returned entity is detached. Changes to it are stored
					// only through the update methods.
					return await IncludeNavigationProperties(dbSet.AsNoTracking(), navigationPropertyPathsToInclude).FirstOrDefaultAsync(entity => entity.Id.Equals(id));
				},
				false,
				true
			);
		}

		/// <inheritdoc cref="IDataEntityRepository{TEntity, TKey}.GetAllAsync(string[])"/>
		public virtual async Task<IEnumerable<TEntity>> GetAllAsync(params string[] navigationPropertyPathsToInclude)
		{
			return await EnqueueDatabaseAccessAsync(
				DataAccessMode.Read,
				async (TDatabaseContext dbContext, DbSet<TEntity> dbSet) =>
				{
					return await IncludeNavigationProperties(dbSet.AsNoTracking(), navigationPropertyPathsToInclude).ToListAsync();
				},
				false,
				true
			);
		}

		/// <inheritdoc cref="IDataEntityRepository{TEntity, TKey}.QueryAsync(Expression{Func{TEntity, bool}}, string[])"/>
		public virtual async Task<IEnumerable<TEntity>> QueryAsync(System.Linq.Expressions.Expression<Func<TEntity, bool>> predicate, params string[] navigationPropertyPathsToInclude)
		{
			return await EnqueueDatabaseAccessAsync(
				DataAccessMode.Read,
				async (TDatabaseContext dbContext, DbSet<TEntity> dbSet) =>
				{
					return await IncludeNavigationProperties(dbSet.AsNoTracking().Where(predicate), navigationPropertyPathsToInclude).ToListAsync();
				},
				false,
				true
			);
		}

		/// <inheritdoc cref="IDataEntityRepository{TEntity, TKey}.GetAllLazyAsync(string[])"/>
		public virtual async Task<IQueryable<TEntity>> GetAllLazyAsync(params string[] navigationPropertyPathsToInclude)
		{
			return await EnqueueDatabaseAccessAsync(
				DataAccessMode.Read,
				//do NOT load the entire selection! - lazy
				(TDatabaseContext dbContext, DbSet<TEntity> dbSet) => Task.FromResult(IncludeNavigationProperties(dbSet.AsNoTracking(), navigationPropertyPathsToInclude)),
				//keep the returned object alive as it just may be used lazy and as the result will NOT await disposal of the database context exactly after the initial query prepare..
				true,
				true
			);
		}

		/// <inheritdoc cref="IDataEntityRepository{TEntity, TKey}.QueryLazyAsync(Expression{Func{TEntity, bool}}, string[])"/>
		public virtual async Task<IQueryable<TEntity>> QueryLazyAsync(System.Linq.Expressions.Expression<Func<TEntity, bool>> predicate, params string[] navigationPropertyPathsToInclude)
		{
			return await EnqueueDatabaseAccessAsync(
				DataAccessMode.Read,
				//do NOT load the entire selection! - lazy
				(TDatabaseContext dbContext, DbSet<TEntity> dbSet) => Task.FromResult(IncludeNavigationProperties(dbSet.AsNoTracking().Where(predicate), navigationPropertyPathsToInclude)),
				//keep the returned object alive as it just may be used lazy and as the result will NOT await disposal of the database context exactly after the initial query prepare..
				true,
				true
			);
		}

		/// <inheritdoc cref="IDataEntityRepository{TEntity, TKey}.FirstOrDefaultAsync(Expression{Func{TEntity, bool}}, string[])"/>
		public virtual async Task<TEntity> FirstOrDefaultAsync(System.Linq.Expressions.Expression<Func<TEntity, bool>> predicate, params string[] navigationPropertyPaths)
		{
			return await EnqueueDatabaseAccessAsync(
				DataAccessMode.Read,
				async (TDatabaseContext dbContext, DbSet<TEntity> dbSet) =>
				{
					return await IncludeNavigationProperties(dbSet.AsNoTracking(), navigationPropertyPaths).FirstOrDefaultAsync(predicate);
				},
				false,
				true
			);
		}

		/// <inheritdoc cref="IDataEntityRepository{TEntity, TKey}.CountAsync(Expression{Func{TEntity, bool}})"/>
		public virtual async Task<int> CountAsync(System.Linq.Expressions.Expression<Func<TEntity, bool>> predicate)
		{
			return await EnqueueDatabaseAccessAsync(
				DataAccessMode.Read,
				async (TDatabaseContext dbContext, DbSet<TEntity> dbSet) => await dbSet.CountAsync(predicate),
				//no need to keep the context alive as the handler won't return objects but primitives..
				false,
				//a new context instance guarantees the latest values..
				true
			);
		}

		/// <inheritdoc cref="IDataEntityRepository{TEntity, TKey}.SumAsync(Expression{Func{TEntity, long}}, Expression{Func{TEntity, bool}})"/>
		public virtual async Task<long> SumAsync(System.Linq.Expressions.Expression<Func<TEntity, long>> selector, System.Linq.Expressions.Expression<Func<TEntity, bool>> predicate)
		{
			return await EnqueueDatabaseAccessAsync(
				DataAccessMode.Read,
				async (TDatabaseContext dbContext, DbSet<TEntity> dbSet) => await dbSet.Where(predicate).SumAsync(selector),
				//no need to keep the context alive as the handler won't return objects but primitives..
				false,
				//a new context instance guarantees the latest values..
				true
			);
		}

		/// <inheritdoc cref="IDataEntityRepository{TEntity, TKey}.SumAsync(Expression{Func{TEntity, float}}, Expression{Func{TEntity, bool}})"/>
		public virtual async Task<float> SumAsync(System.Linq.Expressions.Expression<Func<TEntity, float>> selector, System.Linq.Expressions.Expression<Func<TEntity, bool>> predicate)
		{
			return await EnqueueDatabaseAccessAsync(
				DataAccessMode.Read,
				async (TDatabaseContext dbContext, DbSet<TEntity> dbSet) => await dbSet.Where(predicate).SumAsync(selector),
				//no need to keep the context alive as the handler won't return objects but primitives..
				false,
				//a new context instance guarantees the latest values..
				true
			);
		}

		/// <inheritdoc cref="IDataEntityRepository{TEntity, TKey}.CreateAsync(TEntity)"/>
		public virtual async Task<TEntity> CreateAsync(TEntity entity)
		{
			await this.CreateRangeAsync(new[] { entity });

			// The entity is reloaded after the insert so database-generated values show up in the
			// result. This requires entity.Id to be set by the time the insert completes.
			var result = await GetAsync(entity.Id);

			//restore the volatile state that would have been lost due to the reload in the getter
			if (result is IEntityWithVolatileState<TKey, TEntity> entityWithVolatileState)
			{
				entityWithVolatileState.RestoreVolatileState(entity);
			}

			return result;
		}

		/// <inheritdoc cref="IDataEntityRepository{TEntity, TKey}.CreateRangeAsync(IEnumerable{TEntity})"/>
		public virtual async Task CreateRangeAsync(IEnumerable<TEntity> entities)
		{
			await EnqueueDatabaseAccessAsync(
				DataAccessMode.Modify,
				(TDatabaseContext dbContext, DbSet<TEntity> dbSet) =>
				{
					foreach (var entity in entities)
					{
						// Marking entries Added inserts them on the commit inside the access
						// wrapper, and does not follow the entity graph.
						dbContext.Entry(entity).State = EntityState.Added;
					}

					return Task.FromResult(true);
				},
				false,
				true
			);
		}

		/// <inheritdoc cref="IDataEntityRepository{TEntity, TKey}.UpdateAsync(TEntity)"/>
		public virtual async Task<TEntity> UpdateAsync(TEntity entity)
		{
			return await UpdateAsync(entity, DefaultDataManipulationOptionsConfigurator);
		}

		/// <inheritdoc cref="IDataEntityRepository{TEntity, TKey}.UpdateAsync(TEntity, Action{DataManipulationOptions})"/>
		public virtual async Task<TEntity> UpdateAsync(TEntity entity, Action<DataManipulationOptions> configurator)
		{
			await this.UpdateRangeAsync(new[] { entity }, configurator);

			// If the row is gone, the result is null and the volatile state is not restored.
			var result = await GetAsync(entity.Id);

			//restore the volatile state that would have been lost due to the reload in the getter
			if (result is IEntityWithVolatileState<TKey, TEntity> entityWithVolatileState)
			{
				entityWithVolatileState.RestoreVolatileState(entity);
			}

			return result;
		}

		/// <inheritdoc cref="IDataEntityRepository{TEntity, TKey}.UpdateRangeAsync(IEnumerable{TEntity})"/>
		public virtual async Task UpdateRangeAsync(IEnumerable<TEntity> entities)
		{
			await UpdateRangeAsync(entities, DefaultDataManipulationOptionsConfigurator);
		}

		/// <inheritdoc cref="IDataEntityRepository{TEntity, TKey}.UpdateRangeAsync(IEnumerable{TEntity}, Action{DataManipulationOptions})"/>
		public virtual async Task UpdateRangeAsync(IEnumerable<TEntity> entities, Action<DataManipulationOptions> configurator)
		{
			// The configurator argument is passed on to the checked update.
			await UpdateRangeCheckedAsync(entities, null, configurator);
		}

		/// <inheritdoc cref="IDataEntityRepository{TEntity, TKey}.UpdateCheckedAsync(TEntity, Action{TEntity, TEntity})"/>
		public virtual async Task<TEntity> UpdateCheckedAsync(TEntity entity, Action<TEntity, TEntity> checkAction)
		{
			return await UpdateCheckedAsync(entity, checkAction, DefaultDataManipulationOptionsConfigurator);
		}

		/// <inheritdoc cref="IDataEntityRepository{TEntity, TKey}.UpdateCheckedAsync(TEntity, Action{TEntity, TEntity}, Action{DataManipulationOptions})"/>
		public virtual async Task<TEntity> UpdateCheckedAsync(TEntity entity, Action<TEntity, TEntity> checkAction, Action<DataManipulationOptions> configurator)
		{
			await this.UpdateRangeCheckedAsync(new[] { entity }, checkAction, configurator);

			//reload the entire entity from the database. updating the current instance (if available)
			return await GetAsync(entity.Id);
		}

		/// <inheritdoc cref="IDataEntityRepository{TEntity, TKey}.UpdateRangeCheckedAsync(IEnumerable{TEntity}, Action{TEntity, TEntity})"/>
		public virtual async Task UpdateRangeCheckedAsync(IEnumerable<TEntity> entities, Action<TEntity, TEntity> checkAction)
		{
			await UpdateRangeCheckedAsync(entities, checkAction, DefaultDataManipulationOptionsConfigurator);
		}

		/// <inheritdoc cref="IDataEntityRepository{TEntity, TKey}.UpdateRangeCheckedAsync(IEnumerable{TEntity}, Action{TEntity, TEntity}, Action{DataManipulationOptions})"/>
		public virtual async Task UpdateRangeCheckedAsync(IEnumerable<TEntity> entities, Action<TEntity, TEntity> checkAction, Action<DataManipulationOptions> configurator)
		{
			//update after enqueue..

			var dataManipulationOptionInternal = new DataManipulationOptions();
			// Defaults are applied first so a caller's configurator only has to override the
			// options it cares about.
			DefaultDataManipulationOptionsConfigurator(dataManipulationOptionInternal);
			// Comparing against a fresh delegate of the default configurator compares target and
			// method, so passing that same configurator skips a second run of the defaults.
			if (configurator != new Action<DataManipulationOptions>(DefaultDataManipulationOptionsConfigurator))
			{
				configurator?.Invoke(dataManipulationOptionInternal);
			}

			// The properties an update leaves as stored: the type's default list when default
			// ignorance is enabled, together with the caller's names.
			var ignoredPropertyNames = (dataManipulationOptionInternal.DefaultPropertyIgnoranceEnabled && Sytetor.Backup.Desktop.DataAccess.DatabaseContext.DefaultDbContext.HasDefaultUpdateIgnorance<TEntity>(out var defaultIgnoredPropertyNames) ? defaultIgnoredPropertyNames : Enumerable.Empty<string>())
				.Union(dataManipulationOptionInternal.PropertiesToIgnore ?? Enumerable.Empty<string>()).ToHashSet();

			await EnqueueDatabaseAccessAsync(
				DataAccessMode.Modify,
				(TDatabaseContext dbContext, DbSet<TEntity> dbSet) =>
				{
					foreach (var entity in entities)
					{
						//fetch the current database values in particular for overcommit handling..
						if (checkAction != null)
						{
							// The lookup may return null when no row has this Id, and checkAction
							// receives that null as its first argument.
							var currentDatabaseValuesEntity = dbSet.AsNoTracking().FirstOrDefault(storedEntity => storedEntity.Id.Equals(entity.Id));
							checkAction(currentDatabaseValuesEntity, entity);
						}

						var trackedEntityEntry = dbContext.Entry(entity);

						// Added entries skip the Unchanged step and go straight to Modified below.
						if (trackedEntityEntry?.State != EntityState.Added)
						{
							//when adding an entity, there's no need to detach or setting it to unchanged
							//additionally, as of 2023-03-30, setting a non-added entity to unchanged, where the unchanged entity will later be set to modified
							//throws a concurrency exception the second time the same (besides instance) was set to unchanged condition already exists.. see: Entity_Framework_-_Unable_To_Update_Database_Because_Another_User_Has_Changed_The_Data_documentation_N0Z9Sf5lzk/README.md
							//also, the issues happening are not resolved by applying database transactions.. finally, this should be safe here..

							//detach the entity
							trackedEntityEntry.State = EntityState.Unchanged;

							//set the detached entity's current values again. this is a fix for the ef core core bug which caused that
							//change tracking does not actually update existing entry values on state changes..
							//(in particular after setting a previously manipulated (e.g. added) entity to 'modified' where the entity might be
							//attached, but some (or all) properties were not..
							trackedEntityEntry.CurrentValues.SetValues(entity);
						}

						//and signal the database its value should be modified
						trackedEntityEntry.State = EntityState.Modified;

						// Ignored properties keep their stored values.
						foreach (var ignoredProperty in trackedEntityEntry.Properties.Where(property => ignoredPropertyNames.Contains(property.Metadata.Name)))
						{
							ignoredProperty.IsModified = false;
						}
					}

					// Without SaveChanges the marked changes are dropped, so the commit writes nothing.
					if (!dataManipulationOptionInternal.SaveChanges)
					{
						dbContext.ChangeTracker.Clear();
					}

					return Task.FromResult(true);
				},
				false,
				true
			);
		}

		/// <inheritdoc cref="IDataEntityRepository{TEntity, TKey}.DeleteAsync(TKey)"/>
		public virtual async Task<bool> DeleteAsync(TKey id)
		{
			var entity = await GetAsync(id);
			// A missing id throws here instead of returning false.
			entity.ThrowIfNull(message: $"Item with id {id} was not found!");

			return await DeleteAsync(entity);
		}

		/// <inheritdoc cref="IDataEntityRepository{TEntity, TKey}.DeleteAsync(TEntity)"/>
		public virtual async Task<bool> DeleteAsync(TEntity entity)
		{
			return await DeleteRangeAsync(new[] { entity });
		}

		/// <inheritdoc cref="IDataEntityRepository{TEntity, TKey}.DeleteRangeAsync(IEnumerable{TEntity})"/>
		public virtual async Task<bool> DeleteRangeAsync(IEnumerable<TEntity> entities)
		{
			return await EnqueueDatabaseAccessAsync(
				DataAccessMode.Modify,
				(TDatabaseContext dbContext, DbSet<TEntity> dbSet) =>
				{
					// RemoveRange attaches detached entities as Deleted. The result is true
					// once the removal is saved, and default false when access was declined.
					dbSet.RemoveRange(entities);
					return Task.FromResult(true);
				},
				false,
				true
			);
		}

		/// <inheritdoc cref="IDataEntityRepository{TEntity, TKey}.ExecuteSqlCommandAsync(string, System.Threading.CancellationToken)"/>
		public virtual async Task<int> ExecuteSqlCommandAsync(string commandText, System.Threading.CancellationToken cancellationToken = default)
		{
			// Raw commands may write, so they need read-write mode. They return 0 affected rows
			// when declined.
			if ((int)IRuntimeInfo.DataRepositoriesWorkModeS < (int)DataAccessMode.Modify)
			{
				Logger.LogDebug("Data access declined as requested data access type is may require an access mode higher than the current work mode ({DataRepositoriesWorkModeS})", IRuntimeInfo.DataRepositoriesWorkModeS);
				return 0;
			}

			// This runs outside the retrying wrapper on its own short-lived context, so a failure
			// is not retried here.
			await using var databaseContext = new TDatabaseContext();
			return await databaseContext.Database.ExecuteSqlRawAsync(commandText, cancellationToken);
		}

		/// <inheritdoc cref="IDataEntityRepository{TEntity, TKey}.ExecuteSqlQueryAsync{TResult}(String, System.Threading.CancellationToken)"/>
		public virtual async Task<IQueryable<TResult>> ExecuteSqlQueryAsync<TResult>(string query, System.Threading.CancellationToken cancellationToken = default)
		{
			return await EnqueueDatabaseAccessAsync(
				DataAccessMode.Modify,
				(TDatabaseContext dbContext, DbSet<TEntity> dbSet) => Task.FromResult(dbContext.Database.SqlQueryRaw<TResult>(query, Array.Empty<object>())),
				true,
				true
			);
		}

		/// <summary>
		/// Persists all remaining data from the write-ahead-log (WAL) file to the actual database file.
		/// </summary>
		/// <param name="databaseContext">A database context to use for the data commit.</param>
		/// <returns>true on success; otherwise false.</returns>
		public async Task<bool> CommitJournalChangesAsync(DbContext databaseContext = null)
		{
			try
			{
				// A missing or unreachable context falls through to the catch block, which
				// checkpoints over a context resolved from the lifetime scope.
				if (databaseContext is null || databaseContext.Database is null || !await databaseContext.Database.CanConnectAsync())
				{
					throw new Exception("A dummy exception to trig the wal commit over a new database context instance..");
				}

				//execute for a provided context as otherwise, its connection will remain open, host the file-lock and prevent the pending data commit..
				await databaseContext.Database.ExecuteSqlAsync($"PRAGMA wal_checkpoint; ");
			}
			catch (Exception)
			{
				try
				{
					// The resolved context is disposed after the checkpoint so its connection does
					// not keep the database file open.
					await using var databaseContextInternal = _lifetimeScope.Resolve<Sytetor.Backup.Desktop.DataAccess.DatabaseContext.DefaultDbContext>();
					await databaseContextInternal.Database.ExecuteSqlAsync($"PRAGMA wal_checkpoint; ");
				}
				catch (Exception exception)
				{
					// Failures are logged and reported as false; they are not thrown to the
					// caller.
					Logger.LogError(exception, "Unable to commit wal changes to the database file!");
					return false;
				}
			}

			return true;
		}

		#endregion

	}
}
