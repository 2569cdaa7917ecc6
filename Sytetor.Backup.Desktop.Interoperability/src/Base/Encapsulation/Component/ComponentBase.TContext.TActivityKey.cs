/*
 * Extends the context-aware component base with one concurrent dictionary from activity key to
 * activity, which derived classes share across threads. The constraints tie the key to a subject
 * id and a classification enum, and tie the activity to a subject base and the same enum. The
 * constructor only forwards the lifetime scope.
 */
using System.Collections.Concurrent;

using Sytetor.Backup.Desktop.Interoperability.Base.Context;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Activity;

namespace Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component
{
    using Autofac;
    using System;

    public abstract class ComponentBase<TContext, TActivityKey, TActivity, TSubjectId, TActivitySubjectBase, TActivitySubjectClassification> 
        : ComponentBase<TContext>
        
        where TContext : IContext
        where TActivityKey : ActivityKey<TSubjectId, TActivitySubjectClassification>
        where TActivity : Activity<TActivitySubjectBase, TActivitySubjectClassification>
        where TActivitySubjectClassification : Enum
    {
        protected readonly ConcurrentDictionary<TActivityKey, TActivity> OngoingActivities = new ();

        protected ComponentBase(ILifetimeScope lifetimeScope) : base(lifetimeScope)
        {
        }
    }
}
