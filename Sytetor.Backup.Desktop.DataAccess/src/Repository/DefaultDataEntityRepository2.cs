/*
 * Sets the context type to DefaultDbContext, so callers give only the entity and key types. Every
 * behaviour comes from the three-parameter base, and the constructor passes both arguments to it
 * unchanged.
 */
using Autofac;
using Microsoft.EntityFrameworkCore;
using Sytetor.Backup.Desktop.DataAccess.DatabaseContext;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Base;

namespace Sytetor.Backup.Desktop.DataAccess.Repository;

public class DefaultDataEntityRepository2<TEntity, TKey> : DefaultDataEntityRepository2<TEntity, TKey, DefaultDbContext>
    where TEntity : class, IEntity<TKey>
{
    public DefaultDataEntityRepository2(ILifetimeScope lifetimeScope, DataManipulationOptions defaultDataManipulationOptions)
        : base(lifetimeScope, defaultDataManipulationOptions)
    {
    }
}
