using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Activity;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Event;
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace Sytetor.Backup.Desktop.Interoperability.Extensions
{
    /// <summary>
    /// Holder for <see cref="Task"/> extension methods.
    /// </summary>
    public static class TaskExtensions
    {
        public static bool WaitForFinish<TActivitySubjectBase, TActivitySubjectClassification>(this Activity<TActivitySubjectBase, TActivitySubjectClassification> activity, Action<ResultWaitingOptions>? waitConfigurator = null)
            where TActivitySubjectBase : IEventAggregationSubjectBase
            where TActivitySubjectClassification : notnull
        {
            // A null activity counts as finished. Any status ordered after InProgress ends the
            // wait, so new enum members must keep that order.
            return activity is null || WaitForBooleanValue(() => activity.Status > TaskStatus.InProgress, true, waitConfigurator);
        }

        /// <summary>
        /// Await the task to complete in the defined timeout.
        /// Note that this method could create a deadlock if used with conext synchronization and using <see cref="Task.GetAwaiter"/>.
        /// In this scenario use <see cref="Task.ConfigureAwait(bool)"/> for awaiting the task.
        /// </summary>
        /// <param name="task"> The <see cref="Task"/> to be awaited.</param>
        /// <param name="waitConfigurator">The optional <see cref="ResultWaitingOptions"/> configurator.</param>
        /// <returns>true if the task completed before the timeout; otherwise, false.</returns>
        public static bool WaitForFinish(this Task task, Action<ResultWaitingOptions>? waitConfigurator = null)
        {
            // A null task counts as finished. Faulted and cancelled tasks also end the wait,
            // because IsCompleted is true for them.
            return task is null || WaitForBooleanValue(() => task.IsCompleted || task.Status >= TaskStatus.RanToCompletion, true, waitConfigurator);
        }

        /// <summary>
        /// Expect that task has a defined status in the defined timeout.
        /// </summary>
        /// <param name="task"> The <see cref="Task"/> to be waited for.</param>
        /// <param name="expectedStatus"> The expected status</param>
        /// <param name="waitConfigurator">The optional <see cref="ResultWaitingOptions"/> configurator.</param>
        /// <returns>true if the task reached the desired status in the timeout; otherwise, false.</returns>
        public static bool WaitForStatus(this Task task, TaskStatus expectedStatus, Action<ResultWaitingOptions>? waitConfigurator = null)
        {
            // A null task counts as already having the expected status.
            return task is null || WaitForBooleanValue(() => task.Status == expectedStatus, true, waitConfigurator);
        }

        /// <summary>
        /// Wait for the task to return a meaningful result (null) has no meaning.
        /// </summary>
        /// <typeparam name="TResult">The type of the expected result value.</typeparam>
        /// <param name="func"> The <see cref="Func{TResult}"/> to extend.</param>
        /// <param name="waitConfigurator">The optional <see cref="ResultWaitingOptions"/> configurator.</param>
        /// <returns> The not null value returned by <paramref name="func"/>.</returns>
        public static TResult WaitForNotNullValue<TResult>(this Func<TResult> func, Action<ResultWaitingOptions>? waitConfigurator = null)
        {
            TResult? result = default;
            // ??= keeps the first non-null result, so func is not called again once it has
            // produced a value. If nothing non-null arrives before the timeout, the default value
            // is returned.
            WaitForBooleanValue(() => (result ??= func()) is not null, true, waitConfigurator);
            return result!;
        }

        /// <summary>
        /// Waits until <paramref name="func"/> returns the expected value.
        /// </summary>
        /// <param name="func">The function to be polled.</param>
        /// <param name="expectedValue">The exppected value.</param>
        /// <param name="waitConfigurator">The optional <see cref="ResultWaitingOptions"/> configurator.</param>
        /// <returns>true if the expected value was returned in the timeout; otherwise, false.</returns>
        public static bool WaitForBooleanValue(this Func<bool> func, bool expectedValue, Action<ResultWaitingOptions>? waitConfigurator = null)
        {
            return WaitForValue(func, expectedValue, waitConfigurator);
        }

        /// <summary>
        /// Polls func until it returns expectedValue, the token is cancelled, or the timeout
        /// passes. It returns the last polled value, which may not be expectedValue, so callers
        /// must compare it. The defaults are a 250 ms interval and a 5 minute timeout.
        /// </summary>
        public static TValue WaitForValue<TValue>(this Func<TValue> func, TValue expectedValue, Action<ResultWaitingOptions>? waitConfigurator = null)
        {
            var options = new ResultWaitingOptions()
            {
                CancellationToken = new(),
                CheckInterval = TimeSpan.FromMilliseconds(250),
                Timeout = TimeSpan.FromMinutes(5),
            };

            // With HideExceptions set, a throwing call yields default. That counts as a match when
            // expectedValue is itself the default, for example false.
            TValue? TryInternal()
            {
                try
                {
                    return func();
                }
                catch
                {
                    if (!options.HideExceptions)
                    {
                        throw;
                    }
                }
                return default;
            }

            // The configurator runs after the defaults are set, so any value it assigns overrides
            // them.
            waitConfigurator?.Invoke(options);
            // One interval is subtracted so the last delay does not overrun. For example, 5 min
            // and 250 ms means no new check starts after 4:59.75. The first check runs at once.
            var expireDate = DateTime.Now + options.Timeout - options.CheckInterval;
            var returnValue = TryInternal();
            // A null value never matches. Other values are compared with Equals, not by reference.
            while (!options.CancellationToken.IsCancellationRequested && DateTime.Now < expireDate && (returnValue is null || !returnValue.Equals(expectedValue)))
            {
                // Cancellation during the delay surfaces from Wait as an AggregateException
                // instead of ending the loop quietly.
                Task.Delay(options.CheckInterval, options.CancellationToken).Wait();
                returnValue = TryInternal();
            }

            return returnValue!;
        }

        /// <summary>
        /// Unlike the sync version, the expiry is measured from the end of the first attempt. A
        /// cancelled delay throws TaskCanceledException.
        /// </summary>
        public static async Task<TValue> WaitForValueAsync<TValue>(this Func<Task<TValue>> func, TValue expectedValue, Action<ResultWaitingOptions>? waitConfigurator = null)
        {
            var options = new ResultWaitingOptions()
            {
                CancellationToken = new(),
                CheckInterval = TimeSpan.FromMilliseconds(250),
                Timeout = TimeSpan.FromMinutes(5),
            };

            waitConfigurator?.Invoke(options);


            var result = await TryAsync();
            var expireDate = DateTime.Now + options.Timeout - options.CheckInterval;
            while (!options.CancellationToken.IsCancellationRequested && DateTime.Now < expireDate && (result is null || !result.Equals(expectedValue)))
            {
                await Task.Delay(options.CheckInterval, options.CancellationToken);
                result = await TryAsync();
            }

            return result;


            Task<TValue> TryAsync()
            {
                try
                {
                    // Blocks the calling thread until func's task completes. GetResult rethrows
                    // the original exception, not an AggregateException.
                    return Task.FromResult(func().ConfigureAwait(false).GetAwaiter().GetResult());
                }
                catch
                {
                    if (!options.HideExceptions)
                    {
                        throw;
                    }
                }
                return Task.FromResult<TValue>(default!);
            }
        }

        /// <summary>
        /// Runs func up to RetryCount + 1 times and pauses RetryInterval before each retry. For
        /// example, RetryCount 2 gives attempts 0, 1 and 2 with two pauses. If every attempt fails,
        /// or cancellation comes first, default is returned.
        /// </summary>
        public static TResult Try<TInput, TResult>(this Func<TInput, TResult> func, TInput input, Action<TryOptions> configurator)
        {
            var options = new TryOptions();
            configurator?.Invoke(options);

            TResult? returnValue = default;
            bool isSucceeded = false;
            // Starting at -1 makes the pre-increment number the first attempt 0. Cancellation is
            // only checked between attempts.
            int current = -1;
            while (!options.CancellationToken.IsCancellationRequested && !isSucceeded && ++current <= options.RetryCount)
            {
                if (current > 0)
                {
                    // The pause does not observe the cancellation token.
                    Task.Delay(options.RetryInterval).ConfigureAwait(false).GetAwaiter().GetResult();
                }

                try
                {
                    returnValue = func(input);
                    isSucceeded = true;
                }
                catch (Exception exception)
                {
                    // The exception is not rethrown; the handler is the only place a failure is
                    // seen.
                    options.ExceptionHandler?.Invoke(exception, current);
                }
            }

            return returnValue!;
        }

        /// <summary>
        /// Same retry rules as the overload with input.
        /// </summary>
        public static TResult Try<TResult>(this Func<TResult> func, Action<TryOptions> configurator)
        {
            var options = new TryOptions();
            configurator?.Invoke(options);

            TResult? returnValue = default;
            bool isSucceeded = false;
            int current = -1;
            while (!options.CancellationToken.IsCancellationRequested && !isSucceeded && ++current <= options.RetryCount)
            {
                if (current > 0)
                {
                    Task.Delay(options.RetryInterval).ConfigureAwait(false).GetAwaiter().GetResult();
                }

                try
                {
                    returnValue = func();
                    isSucceeded = true;
                }
                catch (Exception exception)
                {
                    options.ExceptionHandler?.Invoke(exception, current);
                }
            }

            return returnValue!;
        }

        /// <summary>
        /// Runs all attempts synchronously on the caller's thread and returns an already completed
        /// task.
        /// </summary>
        public static Task<TResult> TryAsync<TInput, TResult>(this Func<TInput, Task<TResult>> func, TInput input, Action<TryOptions> configurator)
        {
            return Task.FromResult(Try<TInput, TResult>(item => func(item).ConfigureAwait(false).GetAwaiter().GetResult(), input, configurator));
        }

        public static Task<TResult> TryAsync<TResult>(this Func<Task<TResult>> func, Action<TryOptions> configurator)
        {
            return Task.FromResult(Try<TResult>(() => func().ConfigureAwait(false).GetAwaiter().GetResult(), configurator));
        }
    }

    /// <summary>
    /// Timeout and CheckInterval default to zero here. The wait methods set 250 ms and 5 minutes
    /// before the configurator runs.
    /// </summary>
    public class ObjectWatchOptions
    {

        public TimeSpan Timeout { get; set; }
        public TimeSpan CheckInterval { get; set; }
        public CancellationToken CancellationToken { get; set; }

        /// <summary>
        /// If true hides all exceptions, default value is false
        /// leading to rethrow any exception from the operation.
        /// </summary>
        public bool HideExceptions { get; set; }
    }

    /// <summary>
    /// Pooling options when waiting for <see cref="Task"/> related result(s).
    /// </summary>
    public class ResultWaitingOptions : ObjectWatchOptions
    {
    }

    /// <summary>
    /// RetryCount counts retries after the first attempt, so the default 0 means a single attempt.
    /// A zero RetryInterval retries without pausing.
    /// </summary>
    public class TryOptions
    {
        public uint RetryCount { get; set; }
        public TimeSpan RetryInterval { get; set; }
        /// <summary>
        /// Receives the exception and the zero-based attempt index.
        /// </summary>
        public Action<Exception, int>? ExceptionHandler { get; set; }
        public CancellationToken CancellationToken { get; set; }
    }

}
