using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Activity;
using Sytetor.Backup.Desktop.Interoperability.Base.Audit;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Sytetor.Backup.Desktop.Interoperability.Extensions
{
    /// <summary>
    /// Blocking and polling helpers. Each wait polls a delegate on a fixed interval until it yields
    /// the expected value, the timeout passes or the token is cancelled, and then returns the last
    /// value seen.
    /// </summary>
    public static class TaskExtensions
    {
        /// <summary>
        /// Blocking wait until the activity message becomes final. Either completed or not.
        /// Returns true if the message has arrived.
        /// </summary>
        /// <param name="activity">The original activity</param>
        /// <param name="waitConfigurator">Wait configuration</param>
        public static bool WaitForFinish<TActivitySubjectBase, TActivitySubjectClassification>(this Activity<TActivitySubjectBase, TActivitySubjectClassification> activity, Action<ResultWaitingOptions> waitConfigurator = null)
            => activity == null || WaitForBooleanValue(() => activity.Status > ActivityStatus.InProgress, true, waitConfigurator);

        /// <summary>
        /// Blocking wait until the task is finished either successfully or not.
        /// </summary>
        public static bool WaitForFinish(this Task task, Action<ResultWaitingOptions> waitConfigurator = null)
            => task == null || WaitForBooleanValue(() => task.IsCompleted || task.Status >= TaskStatus.RanToCompletion, true, waitConfigurator);

        /// <summary>
        /// Blocking wait until the task has specified status.
        /// </summary>
        public static bool WaitForStatus(this Task task, TaskStatus expectedStatus, Action<ResultWaitingOptions> waitConfigurator = null)
            => task == null || WaitForBooleanValue(() => task.Status == expectedStatus, true, waitConfigurator);

        /// <summary>
        /// Waits for the evaluated value to be non-null.
        /// </summary>
        public static TResult WaitForNotNullValue<TResult>(this Func<TResult> func, Action<ResultWaitingOptions> waitConfigurator = null)
        {
            // Once a non-null value has been captured it is kept, so func is not called again
            // after it first returns non-null.
            var result = default(TResult);

            WaitForBooleanValue(() =>
            {
                // The assignment inside the coalesce stores the first non-null result, and the
                // predicate then stays true.
                return (result ?? (result = func())) != null;
            }, true, waitConfigurator);

            // Returns default (null) when the timeout or a cancellation ends the wait before func
            // yields a value.
            return result;
        }

        public static bool WaitForBooleanValue(this Func<bool> func, bool expectedValue, Action<ResultWaitingOptions> waitConfigurator = null)
            => func.WaitForValue(expectedValue, waitConfigurator);

        /// <summary>
        /// Waits until the provided checking delegate returns the expected result.
        /// </summary>
        /// <param name="waitConfigurator">Configuretion of wait</param>
        public static TValue WaitForValue<TValue>(this Func<TValue> func, TValue expectedValue, Action<ResultWaitingOptions> waitConfigurator = null)
        {
            // Defaults are a 250 ms poll and a 5 minute timeout. The configurator below may
            // override any of them.
            var options = new ResultWaitingOptions()
            {
                CancellationToken = default,
                CheckInterval = TimeSpan.FromMilliseconds(250),
                Timeout = TimeSpan.FromMinutes(5),
            };

            TValue TryInternal()
            {
                try
                {
                    return func.Invoke();
                }
                catch
                {
                    // With HideExceptions set, a throwing check counts as default(TValue) and
                    // polling continues. Otherwise the first exception ends the wait.
                    if (options.HideExceptions) return default;

                    throw;
                }
            }

            waitConfigurator?.Invoke(options);
            // The deadline leaves out one interval so the last delay does not overrun the timeout.
            // For example, 5 min - 250 ms gives a deadline 4:59.75 after the start. A timeout
            // shorter than the interval means the check runs only once.
            var expireDate = DateTime.Now + options.Timeout - options.CheckInterval;
            var results = TryInternal();

            // results.Equals throws NullReferenceException when a reference-type TValue evaluates
            // to null.
            while (!options.CancellationToken.IsCancellationRequested && DateTime.Now < expireDate && !results.Equals(expectedValue))
            {
                // A cancelled token makes Wait throw an AggregateException instead of returning
                // the last value.
                Task.Delay(options.CheckInterval, options.CancellationToken).Wait();

                results = TryInternal();
            }

            return results;
        }

        /// <summary>
        /// Waits until the provided checking delegate returns the expected result.
        /// </summary>
        /// <param name="waitConfigurator">Configuretion of wait</param>
        public static async Task<TValue> WaitForValueAsync<TValue>(this Func<Task<TValue>> func, TValue expectedValue, Action<ResultWaitingOptions> waitConfigurator = null)
        {
            ResultWaitingOptions options = new()
            {
                CancellationToken = default,
                CheckInterval = TimeSpan.FromMilliseconds(250),
                Timeout = TimeSpan.FromMinutes(5),
            };

            waitConfigurator?.Invoke(options);

            async Task<TValue> TryInternal()
            {
                try
                {
                    // Each check awaits func's task without holding the calling thread.
                    var configuredTaskAwaitable = func.Invoke().ConfigureAwait(false);
                    return await configuredTaskAwaitable;
                }
                catch
                {
                    if (options.HideExceptions) return default;

                    throw;
                }
            }

            // Same deadline rule as the synchronous version: timeout minus one check interval.
            DateTime expireDate = DateTime.Now + options.Timeout - options.CheckInterval;
            var results = await TryInternal();

            while (!options.CancellationToken.IsCancellationRequested && DateTime.Now < expireDate && !results.Equals(expectedValue))
            {
                // Cancellation during the delay throws TaskCanceledException to the caller.
                await Task.Delay(options.CheckInterval, options.CancellationToken);

                results = await TryInternal();
            }

            return results;
        }

        /// <summary>
        /// Repeatedly calls a function until finishes without exception
        /// </summary>
        public static TResult Try<TInput, TResult>(this Func<TInput, TResult> func, TInput input, Action<TryOptions> configurator)
        {
            var options = new TryOptions();
            configurator?.Invoke(options);

            TResult results = default;
            bool success = default;

            // i starts at -1 so the pre-increment makes the first attempt 0. With RetryCount = 2
            // there are attempts 0, 1 and 2, which is three calls in total.
            for (int i = -1; !options.CancellationToken.IsCancellationRequested && !success && ++i <= options.RetryCount;)
            {
                // There is no delay before the first attempt. The delay itself does not observe
                // the cancellation token.
                if (i > 0) Task.Delay(options.RetryInterval).ConfigureAwait(false).GetAwaiter().GetResult();

                try
                {
                    results = func.Invoke(input);
                    success = true;
                }
                catch (Exception ex)
                {
                    // The handler gets the attempt index. Once every attempt has failed, the
                    // method returns default rather than throwing.
                    options.ExceptionHandler?.Invoke(ex, i);
                }
            }

            return results;
        }

        /// <summary>
        /// Repeatedly calls a function until finishes without exception
        /// </summary>
        public static TResult Try<TResult>(this Func<TResult> func, Action<TryOptions> configurator)
        {
            var options = new TryOptions();
            configurator?.Invoke(options);

            TResult results = default;
            bool success = default;

            // Same attempt counting as the overload that takes an input: RetryCount + 1 calls at
            // most.
            for (int i = -1; !options.CancellationToken.IsCancellationRequested && !success && ++i <= options.RetryCount;)
            {
                if (i > 0) Task.Delay(options.RetryInterval).ConfigureAwait(false).GetAwaiter().GetResult();

                try
                {
                    results = func.Invoke();
                    success = true;
                }
                catch (Exception ex)
                {
                    options.ExceptionHandler?.Invoke(ex, i);
                }
            }

            return results;
        }

        /// <summary>
        /// Repeatedly calls a function until finishes without exception
        /// </summary>
        public static async Task<TResult> TryAsync<TInput, TResult>(this Func<TInput, Task<TResult>> func, TInput input, Action<TryOptions> configurator)
        {
            // Awaits each attempt and retry delay. The returned task carries default when every
            // attempt failed.
            var options = new TryOptions();
            configurator?.Invoke(options);

            TResult results = default;
            bool success = default;

            for (int i = -1; !options.CancellationToken.IsCancellationRequested && !success && ++i <= options.RetryCount;)
            {
                if (i > 0) await Task.Delay(options.RetryInterval);

                try
                {
                    results = await func.Invoke(input);
                    success = true;
                }
                catch (Exception ex)
                {
                    options.ExceptionHandler?.Invoke(ex, i);
                }
            }

            return results;
        }

        /// <summary>
        /// Repeatedly calls a function until finishes without exception
        /// </summary>
        public static Task<TResult> TryAsync<TResult>(this Func<Task<TResult>> func, Action<TryOptions> configurator)
        {
            // Awaits each attempt through the overload above. Any exception reaches the
            // ExceptionHandler, not the returned task.
            return TryAsync<object, TResult>(_ => func(), null, configurator);
        }
    }
}
