/*
 * Saves entity graphs through the tracked context. Create and update calls each queue a modifying
 * database access, and inside it ProcessEntities walks the given entities recursively. For each
 * one it attaches it, may follow its references and collections, removes stored collection members
 * the caller left out, adds entities whose id is 0, and marks stored entities as modified apart
 * from ignored properties. One reference-identity set, shared through the recursion, makes each
 * object be handled once per call.
 */
using Autofac;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Sytetor.Backup.Desktop.DataAccess.DatabaseContext;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Base;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Extensions;

namespace Sytetor.Backup.Desktop.DataAccess.Repository;

public class AlteredDataEntityRepository<TEntity, TKey>
    : DefaultDataEntityRepository2<TEntity, TKey, DefaultDbContext>
    where TEntity : class, IEntity<TKey>
{
    public AlteredDataEntityRepository(ILifetimeScope lifetimeScope,
        DataManipulationOptions defaultDataManipulationOptions)
        : base(lifetimeScope, defaultDataManipulationOptions)
    {
    }

    /// <summary>
    /// Creation takes the same graph walk with the repository's default options and no check
    /// action, so id-0 entities end up added.
    /// </summary>
    public async override Task CreateRangeAsync(IEnumerable<TEntity> entities)
    {
        await EnqueueDatabaseAccessAsync(DataAccessMode.Modify, async (dbContext, dbSet) =>
        {
            await ProcessEntities(entities, null, dbContext, DefaultDataManipulationOptions);

            return true;
        });
    }

    public override async Task UpdateRangeAsync(IEnumerable<TEntity> entities, Action<DataManipulationOptions> configurator = null)
    {
        await UpdateRangeCheckedAsync(entities, null, configurator);
    }

    /// <summary>
    /// Options are rebuilt on every call: the default configurator runs first and the caller's runs
    /// over it. Comparing against the default delegate keeps it from running twice, and
    /// UpdateRangeAsync passes null, so only the defaults apply there.
    /// </summary>
    public override async Task UpdateRangeCheckedAsync(IEnumerable<TEntity> entities, Action<TEntity, TEntity> checkAction, Action<DataManipulationOptions> configurator = null)
    {
        var options = new DataManipulationOptions();

        DefaultDataManipulationOptionsConfigurator(options);

        if (configurator != DefaultDataManipulationOptionsConfigurator)
        {
            configurator?.Invoke(options);
        }

        await EnqueueDatabaseAccessAsync(DataAccessMode.Modify, async (dbContext, dbSet) =>
        {
            await ProcessEntities(entities, checkAction, dbContext, options);

            // Without SaveChanges the marked changes are dropped, so the commit writes nothing.
            if (!options.SaveChanges)
            {
                dbContext.ChangeTracker.Clear();
            }

            return true;
        });
    }

    /// <summary>
    /// TItem is the entity type at the top level and object for references reached by recursion,
    /// where the check action is always null.
    /// </summary>
    private async Task ProcessEntities<TItem>(IEnumerable<TItem> entities,
    Action<TItem, TItem> checkAction,
        DefaultDbContext dbContext, DataManipulationOptions options, HashSet<object> processedItems = null) where TItem : class
    {
        // Items already handled in this call are skipped, so a child that refers back to its
        // parent does not recurse without end.
        processedItems ??= new HashSet<object>(ReferenceEqualityComparer.Instance);

        foreach (var item in entities)
        {
            if (!processedItems.Add(item))
            {
                continue;
            }
            // The check action receives the copy Find returns, either already tracked or loaded by
            // key, and then the incoming item. If that copy is another instance, it is detached so
            // the incoming item can be tracked under the same key.
            if (checkAction != null && item is IEntity<TKey> genericItem)
            {
                var foundItem = dbContext.Find<TItem>(genericItem.Id);

                checkAction(foundItem, item);

                if (foundItem != null && !ReferenceEquals(foundItem, item))
                {
                    dbContext.Entry(foundItem).State = EntityState.Detached;
                }
            }

            var entry = dbContext.Entry(item);

            if (entry != null)
            {
                // Attaching starts tracking the item, so its state and navigation entries can be
                // read below.
                if (entry.State == EntityState.Detached)
                {
                    dbContext.Attach(item);
                }

                //Handle reference properties e.g. ICollection<T>
                if (options.UpdateReferencedEntities)
                {
                    foreach (var referenceEntry in entry.References)
                    {
                        if (referenceEntry.CurrentValue == null)
                        {
                            continue;
                        }

                        await ProcessEntities(new object[] { referenceEntry.CurrentValue },
                            null, dbContext, options, processedItems);
                    }

                    foreach (var collection in entry.Collections)
                    {
                        if (collection.CurrentValue == null)
                        {
                            continue;
                        }

                        // Example: the caller supplies members with ids 5 and 0, and after loading
                        // the stored collection also holds 7. Member 7 is removed, 0 is added and
                        // 5 is marked modified by the recursive call.
                        var items = collection.CurrentValue.OfType<IEntity<long>>().ToList();

                        //handle non-modified items
                        var modifiedItemsKeys = items.Where(item => item.Id != 0)?.Select(item => item.Id).ToHashSet();

                        // Loading brings the stored members into the collection, so members the
                        // caller omitted become visible and can be removed.
                        await collection.LoadAsync();

                        var notModifiedItems = collection.CurrentValue.OfType<IEntity<long>>().Where(item => item.Id != 0 && !modifiedItemsKeys.Contains(item.Id));

                        foreach (var notModifiedItem in notModifiedItems)
                        {
                            dbContext.Remove(notModifiedItem);
                        }

                        await ProcessEntities(items, null, dbContext, options, processedItems);
                    }
                }

                // Id 0 marks a row that does not exist yet.
                if (entry.State == EntityState.Added || entry.State == EntityState.Detached)
                {
                    if (item is IEntity<long> genericEntity && genericEntity.Id == 0)
                    {
                        await dbContext.AddAsync(item);
                    }
                }
                else if (entry.State == EntityState.Deleted)
                {
                    // Deleted entries are removed again so they stay marked for deletion.
                    dbContext.Remove(entry.Entity);
                }
                else
                {
                    if (item is BaseEntity<long> baseEntity && baseEntity.Id != 0)
                    {
                        // When the entry is already tracked with changes, its original values are
                        // set to the current ones. The Modified state below then marks every
                        // property, so each column is written.
                        if (entry.State != EntityState.Unchanged)
                        {
                            //load original values
                            entry.OriginalValues.SetValues(item);
                        }

                        //Update
                        entry.State = EntityState.Modified;

                        // The ignored names are the type's default list when default ignoring is
                        // on, the options' list, or both joined. Example: defaults {A} and options
                        // {B} leave A and B unmodified.
                        if (options.DefaultPropertyIgnoranceEnabled && RepositoryExtensions.EntityUpdateIgnoranceDictionary.TryGetValue(entry.Metadata.ClrType, out var defaultIgnoredProperties)
                                    || (defaultIgnoredProperties = options.PropertiesToIgnore)?.Any() == true)
                        {
                            defaultIgnoredProperties = options.DefaultPropertyIgnoranceEnabled && options.PropertiesToIgnore != null ?
                                defaultIgnoredProperties.Union(options.PropertiesToIgnore) : options.DefaultPropertyIgnoranceEnabled ?
                                defaultIgnoredProperties : options.PropertiesToIgnore;


                            foreach (var ignoredPropertyName in defaultIgnoredProperties)
                            {
                                // Names that match no property of the entity are skipped.
                                var property = entry.Properties.FirstOrDefault(item => item.Metadata.Name == ignoredPropertyName);
                                if (property != null)
                                {
                                    property.IsModified = false;
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
