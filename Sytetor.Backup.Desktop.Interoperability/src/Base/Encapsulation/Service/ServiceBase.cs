using System;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Context;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model.Event;

namespace Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;

/// <summary>
///     Service base class for long-running operations
///     Supports lifecycle management (start, stop, restart) and cancellation
/// </summary>
public abstract class ServiceBase<TContext> : ComponentBase<TContext>, IService<TContext>
    where TContext : IContext<IObjectFactory, IServiceMessageFactory, IEventFactory>
{
    /// <summary>
    /// Guards only the executeThreadSafe path of TryServiceResponseAsync; the async lifecycle
    /// methods never take it.
    /// </summary>
    private readonly object _operationLock = new();

    protected ServiceBase(ILifetimeScope lifetimeScope) : base(lifetimeScope)
    {
        Id = Guid.NewGuid();
    }

    /// <summary>
    ///     Cancellation token source for service lifetime management
    /// </summary>
    protected CancellationTokenSource? CancellationTokenSource { get; set; } = new();

    /// <summary>
    ///     Start the service
    /// </summary>
    public virtual async Task<IServiceResponse<bool>> StartAsync(IServiceRequest request)
    {
        // On any exception the response carries false and the exception, and the error action
        // below forces Faulted and clears the transition flag so a later call is not blocked.
        return await TryServiceResponseAsync(async () =>
        {
            // Already running: keeps the existing token source so in-flight work is not cancelled,
            // creating one only if it is missing.
            if (Status == ComponentStatus.Running && IsRunningInternal)
            {
                CancellationTokenSource ??= new CancellationTokenSource();
                return true;
            }

            // Clean up any existing cancellation token
            CancellationTokenSource?.Dispose();
            CancellationTokenSource = new CancellationTokenSource();

            // Ensure service is not frozen before starting
            var needsDeFreeze = await DeFreezeAsync();
            // A false result from DeFreezeAsync aborts the start before the status changes or
            // StartInternalAsync runs.
            if (!needsDeFreeze)
            {
                return false;
            }

            return await TryChangeStatusAsync(ComponentStatus.Running,
                async () => await StartInternalAsync(request), Logger);
        }, false, exception =>
        {
            lock (StateLock)
            {
                IsInStateTransition = false;
                Status = ComponentStatus.Faulted;
            }
        });
    }

    /// <summary>
    ///     Stop the service
    /// </summary>
    public virtual async Task<IServiceResponse<bool>> StopAsync(IServiceRequest request)
    {
        return await TryServiceResponseAsync(async () =>
        {
            // Any one of Running, Paused or an internal running flag counts as active, so a paused
            // service is still stopped here.
            if (Status != ComponentStatus.Running && Status != ComponentStatus.Paused && !IsRunningInternal)
            {
                return true; // Already stopped
            }

            // Cancel operations first
            CancellationTokenSource?.Cancel();

            // Freeze the service before stopping
            var needsDeFreeze = await FreezeAsync();
            if (!needsDeFreeze)
            {
                return false;
            }

            return await TryChangeStatusAsync(ComponentStatus.Stopped,
                async () => await StopInternalAsync(request), Logger);
        }, false, exception =>
        {
            lock (StateLock)
            {
                IsInStateTransition = false;
                Status = ComponentStatus.Faulted;
            }
        });
    }

    /// <summary>
    ///     Pause the service
    /// </summary>
    public virtual async Task<IServiceResponse<bool>> PauseAsync(IServiceRequest request)
    {
        // No status precondition is checked here; whether pausing is allowed rests on FreezeAsync
        // and TryChangeStatusAsync.
        return await TryServiceResponseAsync(async () =>
        {
            // Freeze the service before pausing
            var needsDeFreeze = await FreezeAsync();
            if (!needsDeFreeze)
            {
                return false;
            }

            return await TryChangeStatusAsync(ComponentStatus.Paused,
                async () => await PauseInternalAsync(request), Logger);
        }, false, exception =>
        {
            lock (StateLock)
            {
                IsInStateTransition = false;
                Status = ComponentStatus.Faulted;
            }
        });
    }

    /// <summary>
    ///     Resume the service
    /// </summary>
    public virtual async Task<IServiceResponse<bool>> ResumeAsync(IServiceRequest request)
    {
        // Resume does not renew the token source, so a source cancelled by StopAsync stays
        // cancelled after resume.
        return await TryServiceResponseAsync(async () =>
        {
            // Ensure service is not frozen before resuming
            var needsDeFreeze = await DeFreezeAsync();
            if (!needsDeFreeze)
            {
                return false;
            }

            return await TryChangeStatusAsync(ComponentStatus.Running,
                async () => await ResumeInternalAsync(request), Logger);
        }, false, exception =>
        {
            lock (StateLock)
            {
                IsInStateTransition = false;
                Status = ComponentStatus.Faulted;
            }
        });
    }

    /// <summary>
    ///     Internal implementation of service start operation.
    ///     Override this method to provide the actual start logic.
    /// </summary>
    protected virtual Task<bool> StartInternalAsync(IServiceRequest request)
    {
        // Base implementation does nothing
        return Task.FromResult(true);
    }

    /// <summary>
    ///     Internal implementation of service stop operation.
    ///     Override this method to provide the actual stop logic.
    /// </summary>
    protected virtual Task<bool> StopInternalAsync(IServiceRequest request)
    {
        // Base implementation does nothing
        return Task.FromResult(true);
    }

    /// <summary>
    ///     Internal implementation of service pause operation.
    ///     Override this method to provide the actual pause logic.
    /// </summary>
    protected virtual Task<bool> PauseInternalAsync(IServiceRequest request)
    {
        // Base implementation does nothing
        return Task.FromResult(true);
    }

    /// <summary>
    ///     Internal implementation of service resume operation.
    ///     Override this method to provide the actual resume logic.
    /// </summary>
    protected virtual Task<bool> ResumeInternalAsync(IServiceRequest request)
    {
        // Base implementation does nothing
        return Task.FromResult(true);
    }

    /// <summary>
    /// Blocks on .Result; the handler runs synchronously, and its value is wrapped in a successful
    /// response.
    /// </summary>
    protected IServiceResponse<TResult> TryServiceResponse<TResult>(Func<TResult> handler,
        TResult? onErrorResult = default, Action<Exception>? onErrorAction = null,
        bool executeThreadSafe = false)
    {
        return TryServiceResponseAsync<TResult>(() =>
                Task.FromResult(Context.MessageFactory.CreateServiceResponse(this, handler())),
                onErrorResult, onErrorAction, executeThreadSafe)
            .Result;
    }

    /// <summary>
    /// Passes through a response the handler already built, using the same error handling as the
    /// async overloads.
    /// </summary>
    protected IServiceResponse<TResult> TryServiceResponse<TResult>(Func<IServiceResponse<TResult>> handler,
        TResult? onErrorResult = default,
        Action<Exception>? onErrorAction = null,
        bool executeThreadSafe = false)
    {
        return TryServiceResponseAsync<TResult>(() => Task.FromResult(handler()),
                onErrorResult, onErrorAction, executeThreadSafe)
            .Result;
    }

    /// <summary>
    /// Wraps a plain result into a successful response so every overload shares the single catch
    /// path below.
    /// </summary>
    protected async Task<IServiceResponse<TResult>> TryServiceResponseAsync<TResult>(
        Func<Task<TResult>> handler, TResult? onErrorResult = default,
        Action<Exception>? onErrorAction = null, bool executeThreadSafe = false)
    {
        return await TryServiceResponseAsync<TResult>(async () =>
        {
            var result = await handler();
            return Context.MessageFactory.CreateServiceResponse(this, result);
        }, onErrorResult, onErrorAction, executeThreadSafe);
    }

    protected async Task<IServiceResponse<TResult>> TryServiceResponseAsync<TResult>(
        Func<Task<IServiceResponse<TResult>>> handler,
        TResult? onErrorResult = default, Action<Exception>? onErrorAction = null,
        bool executeThreadSafe = false)
    {
        try
        {
            IServiceResponse<TResult> result;
            // Inside the lock the handler is waited on synchronously, because await is not allowed
            // inside a lock block; a handler that needs the blocked thread to continue could hang
            // here.
            if (executeThreadSafe)
            {
                lock (_operationLock)
                {
                    result = handler().Result;
                }
            }
            else
            {
                result = await handler();
            }

            return result;
        }
        catch (Exception exception)
        {
            // The caller's error action runs before logging and publishing, so state such as
            // Faulted is set before observers receive the event.
            onErrorAction?.Invoke(exception);
            Logger.LogError(exception, "Service failure: {ServiceTypeName}",
                Name ?? GetType().Name);

            if (ShouldPublishEvents())
            {
                var ex = Context.EventFactory
                    .CreateStatefulEvent<Exception, ApplicationExceptionEvent,
                        Domains.Common.Interaction.TopicKeyStore.ApplicationTopic>(this, exception);

                // Publishing is awaited inside the catch block; if it throws, that exception
                // escapes to the caller instead of becoming a failed response.
                await Context.Publisher.PublishAsync(ex, ex.Topic);
            }

            // onErrorResult becomes Data, and the non-null exception makes IsSuccessful false.
            return Context.MessageFactory.CreateServiceResponse
                (this, onErrorResult, exception);
        }
    }
}
