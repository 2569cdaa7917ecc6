/*
 * Binds a component to a context resolved from an Autofac lifetime scope, and makes its state
 * checks read the application runtime as well as the component's own flags. Running requires both
 * sides to run, while paused or stopped on either side counts for the whole component. The wait
 * loop, the event-publishing check and the logger all read through the same Context and scope, so
 * the context must be registered in the scope before construction.
 */
using System;
using Autofac;

using Sytetor.Backup.Desktop.Interoperability.Base.Context;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using TaskExtensions = Sytetor.Backup.Desktop.Interoperability.Extensions.TaskExtensions;

namespace Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component
{
    public abstract class ComponentBase<TContext> 
        : ComponentBase
        , IComponent<TContext>
        
        where TContext : IContext
    {
        private readonly ILifetimeScope _lifetimeScope;
        private ILogger _logger;
        
        protected ComponentBase(ILifetimeScope lifetimeScope)
        {
            _lifetimeScope = lifetimeScope;
            // Resolved once here, and every later state check reads this same instance, so a
            // missing registration fails in the constructor.
            Context = lifetimeScope.Resolve<TContext>();
        }

        /// <inheritdoc />
        public ILogger Logger
        {
            // Resolved lazily on first use as ILogger<T> for the runtime type of the derived
            // class, then cached, so log categories name the concrete component.
            get { return _logger ??= (ILogger)_lifetimeScope.Resolve(typeof(ILogger<>).MakeGenericType(GetType())); }
        }

        /// <inheritdoc />
        public TContext Context { get; }

        protected override async Task<bool> WaitForProceedSignalAsync(
            string currentActivityInformation = "", 
            CancellationToken cancellationToken = new ())
        {
            try
            {
                var isPaused = IsPaused();
                if (!cancellationToken.IsCancellationRequested && isPaused)
                {
                    Logger.LogWarning("{name} is waiting for proceed signal.. {currentActivityInformation}", Name ?? GetType().Name, currentActivityInformation);
                
                    // Blocks the thread on the component's own gate first; the loop below then
                    // polls every 250 ms, because IsPaused also reads application state that this
                    // gate does not cover.
                    ProceedSignal.Wait(cancellationToken);
                }
                while (!cancellationToken.IsCancellationRequested && isPaused)
                {
                    await Task.Delay(250, cancellationToken);
                    isPaused = IsPaused();
                    if (!isPaused) Logger.LogWarning("{name} has the proceed signal.. {currentActivityInformation}", Name ?? GetType().Name, currentActivityInformation);
                }
            }
            catch (TaskCanceledException) { /* swallow any bleeding */ }
            catch (OperationCanceledException) { /* swallow any bleeding */ }

            // Cancellation ends the wait quietly, and the caller decides whether to continue from
            // IsRunning, which still requires both the component and the application to be
            // running.
            return IsRunning();
        }

        public override bool IsRunning()
        {
            if (!base.IsRunning()) 
                return false;

            return Context.Runtime.Application.IsRunning();
        }

        public override bool IsPaused()
        {
            if (base.IsPaused()) 
                return true;

            return Context.Runtime.Application.IsPaused();
        }

        public override bool IsStopped()
        {
            if (base.IsStopped()) 
                return true;

            return Context.Runtime.Application.IsStopped();
        }

        protected virtual bool ShouldPublishEvents()
        {
            // Relies on enum ordering: any application status at or before Initializing suppresses
            // events whatever the runtime flag says.
            if (Context.Runtime.Application.Status <= Domains.Application.Model.ApplicationStatus.Initializing) return false;
            return Context.Runtime.EventPublishingEnabled;
        }

        protected bool WaitFor(Func<bool> func, Action<ResultWaitingOptions> waitConfigurator = null)
        {
            return TaskExtensions.WaitForBooleanValue(func, true, waitConfigurator);
        }

        protected bool WaitFor(System.Linq.Expressions.Expression<Func<bool>> expression, bool expectedValue, Action<ResultWaitingOptions> waitConfigurator = null)
        {
            // The expression is compiled again on every call, then passed with the expected value
            // to the shared wait helper.
            return TaskExtensions.WaitForBooleanValue(expression.Compile(), expectedValue, waitConfigurator);
        }
    }
}
