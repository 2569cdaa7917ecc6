/*
 * Fixes the generic component base to the entity key, activity, long id, BaseEntity<long> and
 * EntityType types, so a derived component only has to choose its context type.
 */
using Autofac;
using Sytetor.Backup.Desktop.Interoperability.Base.Context;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Base;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Component;

public abstract class EntityComponentBase<TContext> : ComponentBase<TContext, EntityActivityKey, EntityActivity, long, BaseEntity<long>, EntityType> where TContext : IContext
{
    /// <summary>
    /// A derived component must supply an Autofac lifetime scope, which goes straight to the base
    /// constructor.
    /// </summary>
    protected EntityComponentBase(ILifetimeScope lifetimeScope) : base(lifetimeScope)
    {
    }
}
