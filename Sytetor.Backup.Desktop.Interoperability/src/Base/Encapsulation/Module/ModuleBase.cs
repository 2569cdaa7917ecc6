/*
 * Drives a module through its ModuleStatus lifecycle. Each public operation calls the module's own
 * TryChangeStatusAsync with a handler that checks the current status and then calls an overridable
 * *InternalAsync hook, and every hook succeeds by default. A successful handler sets the target
 * status; a false or failed one is logged and reported as false, never thrown. This Status is a
 * ModuleStatus separate from the inherited component Status, which module transitions leave
 * unchanged, though both share StateLock and the transition flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Autofac;
using Microsoft.Extensions.Logging;

using Sytetor.Backup.Desktop.Interoperability.Base.Context;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;

namespace Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Module
{
    public abstract class ModuleBase<TContext> : ComponentBase<TContext>, IModule
        where TContext : IContext
    {
        private readonly IList<IService<TContext>> _services = new List<IService<TContext>>();

        public ModuleType Type { get; protected set; } = ModuleType.Business;
        /// <summary>
        /// Load order 100 and the Business type apply unless a derived module sets other values.
        /// </summary>
        public int LoadOrder { get; protected set; } = 100;
        protected ModuleBase(ILifetimeScope lifetimeScope) : base(lifetimeScope)
        {
        }

        /// <summary>
        /// Returns a copy, so callers cannot change the module's own list.
        /// </summary>
        protected IService<TContext>[] Services => _services.ToArray();
        /// <summary>
        /// Method-group delegates on virtual methods, so any overrides of StopAsync and StartAsync
        /// are the ones called.
        /// </summary>
        public virtual Func<object, Task<bool>> ServiceInterruptionAction => StopAsync;
        public virtual Func<object, Task<bool>> ServiceRestoreAction => StartAsync;
        public LicenseType RequiredLicense { get; protected set; }
        public ModuleStatus Status { get; protected set; }
        public string StatusDescription { get; set; }

        public virtual async Task<bool> InitializeAsync(object requester)
        {
            return await TryChangeStatusAsync(ModuleStatus.Initialized, async () =>
            {
                return await InitializeInternalAsync(requester);
            });
        }

        public virtual async Task<bool> StartAsync(object requester)
        {
            var result = await TryChangeStatusAsync(ModuleStatus.Running, async () =>
            {
                if (Status == ModuleStatus.Running)
                    return true;

                // A false return here is logged by TryChangeStatusAsync, and the module keeps its
                // current status.
                if (Status == ModuleStatus.Disabled
                    || Status == ModuleStatus.DisabledByRuntime
                    || Status == ModuleStatus.Busy
                    || Status == ModuleStatus.Faulted)
                    return false;

                return await StartInternalAsync(requester);
            });

            return result;
        }

        public virtual async Task<bool> StopAsync(object requester)
        {
            var result = await TryChangeStatusAsync(ModuleStatus.Stopped, async () =>
            {
                if (Status == ModuleStatus.Stopped)
                    return true;

                //assumed Stopped status of any state before Running status
                if (Status < ModuleStatus.Running)
                    return true;

                // Reached only from Running or a later status; earlier statuses skip the hook but
                // still end as Stopped.
                return await StopInternalAsync(requester);
            });

            return result;
        }

        public virtual async Task<bool> PauseAsync(object requester)
        {
            // Any status other than Running reports success without pausing or calling the hook.
            if (Status != ModuleStatus.Running)
                return true;

            var changeStatusResult = await TryChangeStatusAsync(ModuleStatus.Paused, async () =>
            {
                if (Status == ModuleStatus.Paused)
                    return true;

                if (Status != ModuleStatus.Running)
                    return true;

                return await PauseInternalAsync(requester);
            });

            return changeStatusResult;
        }

        public virtual async Task<bool> ResumeAsync(object requester)
        {
            if (Status == ModuleStatus.Disabled)
                return true;

            // Uses the same Running target as StartAsync, but calls ResumeInternalAsync and skips
            // StartAsync's refusal checks.
            var changeStatusResult = await TryChangeStatusAsync(ModuleStatus.Running, async () =>
            {
                if (Status == ModuleStatus.Running)
                    return true;

                return await ResumeInternalAsync(requester);
            });

            return changeStatusResult;
        }

        public virtual async Task<bool> DisableAsync(object requester)
        {
            // A running or paused module is stopped first, outside the disable transition, so a
            // module's own StopAsync runs too.
            if ((Status == ModuleStatus.Running || Status == ModuleStatus.Paused) && !await StopAsync(requester))
                return false;

            // Targets DisabledByRuntime; once set, later transitions to any target other than
            // default(ModuleStatus) return true without running their handlers.
            var result = await TryChangeStatusAsync(ModuleStatus.DisabledByRuntime, async () =>
            {
                if (Status == ModuleStatus.Disabled)
                    return true;

                return await DisableInternalAsync(requester);
            });

            return result;
        }

        public virtual async Task<bool> EnableAsync(object requester)
        {
            // Enabling targets Idle, and only a disabled module runs the enable handler;
            // every other state is treated as already enabled and keeps its status.
            if (Status != ModuleStatus.Disabled && Status != ModuleStatus.DisabledByRuntime)
                return true;

            var result = await TryChangeStatusAsync(ModuleStatus.Idle, async () =>
            {
                if (Status != ModuleStatus.Disabled && Status != ModuleStatus.DisabledByRuntime)
                    return true;

                return await EnableInternalAsync(requester);
            });

            return result;
        }

        protected virtual Task<bool> InitializeInternalAsync(object requester)
        {
            return Task.FromResult(true);
        }

        protected virtual Task<bool> StartInternalAsync(object requester)
        {
            return Task.FromResult(true);
        }

        protected virtual Task<bool> StopInternalAsync(object requester)
        {
            return Task.FromResult(true);
        }

        protected virtual Task<bool> PauseInternalAsync(object requester)
        {
            return Task.FromResult(true);
        }

        protected virtual Task<bool> ResumeInternalAsync(object requester)
        {
            return Task.FromResult(true);
        }

        protected virtual async Task<bool> DisableInternalAsync(object requester)
        {
            // Stops through StopInternalAsync only if the module is still Running or Paused when
            // the disable handler runs.
            if (Status == ModuleStatus.Running || Status == ModuleStatus.Paused)
            {
                return await StopInternalAsync(requester);
            }

            return true;
        }

        protected virtual Task<bool> EnableInternalAsync(object requester)
        {
            return Task.FromResult(true);
        }

        protected Task<bool> TryChangeStatusAsync(ModuleStatus newStatus, Func<Task<bool>> statusChangeHandler)
        {
            try
            {
                // A Disabled module reports success for every request without running the handler
                // or changing status.
                if (Status == ModuleStatus.Disabled)
                    return Task.FromResult(true);

                // A DisabledByRuntime module does the same, unless the target is
                // default(ModuleStatus).
                if (Status == ModuleStatus.DisabledByRuntime && newStatus != default(ModuleStatus))
                    return Task.FromResult(true);

                lock (StateLock)
                {
                    if (Status == newStatus)
                        return Task.FromResult(true);

                    if (IsInStateTransition)
                        return Task.FromResult(false);
                    
                    IsInStateTransition = true;
                    Logger.LogDebug("Module '{name}' is in a Status transition. Current: {status}, Target: {newStatus}", Name,Status, newStatus);
                    
                    // The handler's task is waited on through Result while StateLock is held, so
                    // the status is set only after the task completes; a fault surfaces as an
                    // exception caught below.
                    var changeStatusHandlerResult = statusChangeHandler();
                    if (!changeStatusHandlerResult.Result)
                        throw changeStatusHandlerResult.Exception
                              ?? new Exception($"An attempt to put the module '{Name ?? GetType().Name}' into the state of {newStatus} is failed!");

                    Status = newStatus;
                }

                return Task.FromResult(true);
            }
            catch (Exception exception)
            {
                // Any failure, including a false handler result, is logged here and returned as
                // false rather than rethrown.
                Logger.LogError(
                    exception,
                    "Module status change failed! Module: {ComponentName}, Target status: {ComponentStatusNew}",
                    Name, newStatus);

                return Task.FromResult(false);
            }
            finally
            {
                lock (StateLock)
                {
                    // Clearing the shared flag here also ends the false readings that it causes in
                    // the inherited IsRunning and IsStopped.
                    IsInStateTransition = false;
                }
            }
        }
    }
}
