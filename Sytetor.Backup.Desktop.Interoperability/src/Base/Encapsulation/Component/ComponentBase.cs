/*
 * Provides the shared status machine and execution helpers for components. A ManualResetEventSlim
 * acts as the pause gate, and StateLock guards Status, the transition flag and the internal
 * running flag, which TryChangeStatusAsync updates together once a caller-supplied handler
 * succeeds. The Is* queries combine those values, and WaitForProceedSignalAsync holds work back
 * while paused. ExecuteMeasuredTaskAsync times a handler under optional thread, priority and
 * garbage-collection settings, then reports. The synchronous and asynchronous disposal paths both
 * run through DisposeAsyncCore.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.Extensions.Logging;

using Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using Sytetor.Backup.Desktop.Interoperability.Extensions;

namespace Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component
{
    public abstract class ComponentBase : IComponent, IDisposable, IAsyncDisposable
    {
        /// <summary>
        /// Set while a status change handler runs, and during that time IsRunning and IsStopped
        /// both return false.
        /// </summary>
        protected bool IsInStateTransition;
        /// <summary>
        /// Starts set, so a new component is not paused; Reset closes the gate and Set releases
        /// waiters.
        /// </summary>
        protected readonly ManualResetEventSlim ProceedSignal = new (true);
        protected readonly object StateLock = new();
        protected virtual bool IsRunningInternal { get; set; } = true;

        public Guid Id { get; protected set; }
        public string Name { get; protected set; }
        public ComponentStatus Status { get; protected set; }

        public virtual async Task<bool> FreezeAsync()
        {
            var result = await TryChangeStatusAsync(ComponentStatus.Paused, () =>
            {
                // The handler reports success only if the gate is actually closed, and
                // TryChangeStatusAsync requires that before it records Paused.
                ProceedSignal.Reset();
                return Task.FromResult(!ProceedSignal.IsSet);
            });

            return result;
        }

        public virtual async Task<bool> DeFreezeAsync()
        {
            var result = await TryChangeStatusAsync(ComponentStatus.Idle, () =>
            {
                ProceedSignal.Set();
                return Task.FromResult(ProceedSignal.IsSet);
            });

            return result;
        }

        public virtual bool IsRunning()
        {
            lock (StateLock)
            {
                // Every condition must hold; for example, a Running status with the gate reset
                // still reads as not running.
                return !IsInStateTransition
                       && ProceedSignal.IsSet
                       && IsRunningInternal
                       && (Status == ComponentStatus.Idle || Status == ComponentStatus.Running);
            }
        }

        public virtual bool IsPaused()
        {
            lock (StateLock)
            {
                // Either a closed gate or a Paused status is enough, so a Reset alone or a status
                // change alone each count as paused.
                return !ProceedSignal.IsSet || Status == ComponentStatus.Paused;
            }
        }

        public virtual bool IsStopped()
        {
            lock (StateLock)
            {
                // Calls the virtual IsPaused inside the lock, which Monitor re-entry allows.
                // Worked case: after a change to Paused, IsRunningInternal is false but IsPaused
                // is true, so the first clause is false and the component is not stopped.
                return !IsInStateTransition
                       && (!(IsRunningInternal || IsPaused())
                           || Status == ComponentStatus.Faulted
                           || Status == ComponentStatus.Stopped);
            }
        }

        protected virtual async Task<bool> WaitForProceedSignalAsync(string currentActivityInformation = "", CancellationToken cancellationToken = new ())
        {
            try
            {
                // Blocks synchronously until the gate opens or the token is cancelled, then polls
                // every 250 ms while IsPaused still holds, since a Paused status can outlast an
                // open gate.
                ProceedSignal.Wait(cancellationToken);
                var isPaused = IsPaused();
                while (!cancellationToken.IsCancellationRequested && isPaused)
                {
                    await Task.Delay(250, cancellationToken);
                    isPaused = IsPaused();
                }
            }
            catch (TaskCanceledException) { /* swallow any bleeding */ }
            catch (OperationCanceledException) { /* swallow any bleeding */ }

            return IsRunning();
        }

        protected virtual void ExecuteMeasuredTask(Action handler, Action<ComponentTaskOptions> configurator = null)
        {
            ExecuteMeasuredTask<bool>(() =>
            {
                handler.Invoke();
                return true;

            }, configurator);
        }

        protected virtual TResult ExecuteMeasuredTask<TResult>(Func<TResult> handler, Action<ComponentTaskOptions> configurator = null)
        {
            // Blocks the calling thread on the asynchronous version; the handler itself runs
            // synchronously inside Task.FromResult.
            return ExecuteMeasuredTaskAsync(
                    () => Task.FromResult(handler.Invoke()),
                    configurator)
                .ConfigureAwait(false)
                .GetAwaiter()
                .GetResult();
        }

        protected virtual async Task<TResult> ExecuteMeasuredTaskAsync<TResult>(Func<Task<TResult>> handler, Action<ComponentTaskOptions> configurator = null)
        {
            var result = default(TResult);
            var taskOptions = new ComponentTaskOptions();
            try
            {
                configurator?.Invoke(taskOptions);
                // Strips leading and trailing spaces, commas, periods and exclamation marks; for
                // example " Backup done. " becomes "Backup done".
                taskOptions.ActivityName = taskOptions.ActivityName?.Trim(" ,.!".ToCharArray());

                #region set process priority

                using var currentProcess = Process.GetCurrentProcess();

                var currentProcessOriginalPriority = currentProcess.PriorityClass;
                // Without a configured priority the process keeps its current class; the original
                // class is restored after the handler.
                currentProcess.PriorityClass = taskOptions.ProcessPriority ?? currentProcess.PriorityClass;

                #endregion
                
                var stopwatch = Stopwatch.StartNew();
                #region run handler

                if (taskOptions.ExecuteInSeparatedThread)
                {
                    var thread = new Thread(()=> 
                    {
                        // Runs on a dedicated foreground thread, blocking that thread on the
                        // handler's task and storing the value in the captured local.
                        result = handler().ConfigureAwait(false).GetAwaiter().GetResult();
                    })
                    {
                        IsBackground = false, 
                        Name = taskOptions.ActivityName, 
                        Priority = taskOptions.ThreadPriority ?? ThreadPriority.Normal
                    };
                    thread.Start();

                    // The calling thread is held here by the Watch helper, checked against IsAlive
                    // reading false, instead of by an await.
                    thread
                        .Watch(subject => subject.IsAlive)
                        .WaitFor(false);
                }
                else
                {
                    result = await handler();
                }

                #endregion
                
                stopwatch.Stop();
                currentProcess.PriorityClass = currentProcessOriginalPriority;
                // On by default in ComponentTaskOptions, so callers opt out rather than in.
                if (taskOptions.CollectGarbageOnComplete)
                    IRuntimeInfo.CollectGarbageS();

                #region report back

                // With a writer, the details and the timing line both go to it; otherwise both go
                // to the central logger at debug level. Details are computed only when reported.
                if (taskOptions.OutputWriter != null)
                {
                    if (taskOptions.ActivityDetails != null)
                        taskOptions.OutputWriter(taskOptions.ActivityDetails());

                    taskOptions.OutputWriter($"{taskOptions.ActivityName} completed in {stopwatch.Elapsed}");
                }
                else
                {
                    if (taskOptions.ActivityDetails != null)
                        IRuntimeInfo.CentralLoggerS.LogDebug("{message}", taskOptions.ActivityDetails());

                    IRuntimeInfo.CentralLoggerS.LogDebug("{taskOptionsActivityName} completed in {stopwatchElapsed}", taskOptions.ActivityName, stopwatch.Elapsed);
                }

                #endregion

                return result;
            }
            finally
            {
                result = default;
            }
        }

        protected async Task<bool> TryChangeStatusAsync(ComponentStatus newStatus, Func<Task<bool>> statusChangeHandler, Microsoft.Extensions.Logging.ILogger logger = null)
        {
            // Taken before the try, so a call that returns early leaves the ongoing transition's
            // flag to the call that set it.
            lock (StateLock)
            {
                // Asking for the current status succeeds at once, without running the handler.
                if (Status == newStatus) return true;
                // Another transition is in progress, so this request fails instead of waiting.
                if (IsInStateTransition) return false;

                IsInStateTransition = true;
            }

            try
            {
                var statusChangeHandlerResult = await statusChangeHandler();
                // A false handler result throws to the caller; the finally still clears the
                // transition flag, and Status stays unchanged.
                if (!statusChangeHandlerResult) 
                    throw new Exception($"An attempt to put the component '{Name ?? GetType().Name}' into the state of {newStatus} is failed!");

                lock (StateLock)
                {
                    Status = newStatus;
                    // Status and the running flag are written under one lock so readers never see
                    // them disagree; for example, Paused sets the flag to false.
                    IsRunningInternal = newStatus == ComponentStatus.Idle || newStatus == ComponentStatus.Running;
                }
                // Logs only when a logger is passed, and FreezeAsync and DeFreezeAsync pass none.
                logger?.LogDebug("{name} is {newStatus}...", Name ?? GetType().Name, newStatus.ToString().ToLowerInvariant());

                return true;
            }
            finally
            {
                lock (StateLock)
                {
                    IsInStateTransition = false;
                }
            }
        }

        #region IDisposable implementation

        /// <inheritdoc />
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <inheritdoc />
        public async ValueTask DisposeAsync()
        {
            await DisposeAsyncCore().ConfigureAwait(false);

            // Dispose(false) does no cleanup in this class, so resources released by
            // DisposeAsyncCore are not processed a second time.
            Dispose(false);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                var releaseTask = DisposeAsyncCore();
                releaseTask
                    .AsTask()
                    .Wait();
            }
        }

        /// <summary>
        /// The derived component should implement this method and perform the required cleanup operations for the resources which belongs to it. 
        /// </summary>
        protected virtual async ValueTask DisposeAsyncCore()
        {
            var managedResources = GetDisposableResources();
            foreach (var managedResource in managedResources)
            {
                // Asynchronous disposal is preferred, and continue keeps an object that implements
                // both interfaces from being disposed twice. Objects implementing neither
                // interface are skipped.
                if (managedResource is IAsyncDisposable asyncManagedResource)
                {
                    await asyncManagedResource.DisposeAsync().ConfigureAwait(false);
                    continue;
                }

                if (managedResource is IDisposable disposableManagedResource)
                {
                    disposableManagedResource.Dispose();
                }
            }

            ReleaseReferencesToDisposableResources();
        }

        /// <summary>
        /// Should return the disposable resources of the component that requires cleanup.
        /// </summary>
        /// <returns>List of disposable resources</returns>
        protected virtual IEnumerable<object> GetDisposableResources()
        {
            // Returns no resources by default, so the base cleanup only calls
            // ReleaseReferencesToDisposableResources.
            return Array.Empty<object>();
        }

        /// <summary>
        /// The derived component should implement this method to remove any reference to our disposable resources to remove them from memory 
        /// and avoid duplicate disposing of these resources after disposal of a component instance.
        /// </summary>
        protected virtual void ReleaseReferencesToDisposableResources()
        {
        }

        #endregion
    }
}
