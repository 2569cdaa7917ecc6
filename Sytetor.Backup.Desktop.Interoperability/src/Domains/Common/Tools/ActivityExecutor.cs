/*
 * Runs an asynchronous activity under a retry policy: each attempt waits for an execution
 * condition and a health check to report Proceed, then races the activity against a timeout task
 * and turns the outcome into an ActivityDirective. Default handlers, intervals, timeout, retry
 * settings, logger and token live on an ActivityExecutor instance, which the nested builders fill
 * in. The instance TryActivityAsync merges per-call arguments with those defaults and hands
 * everything to the static TryActivityAsync. That method calls its local _do once per attempt
 * until one succeeds, a directive other than Retry comes back, the retry limit is passed or the
 * token is cancelled. A failure is returned as default(TResult) unless the final directive is
 * Cancel or Throw, or the token is cancelled, in which case an exception is raised instead.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Extensions;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Common.Tools;

/// <summary>
/// Holds the defaults an executor applies when a call leaves a parameter unset; the setters are
/// protected, so the values come from the nested builders.
/// </summary>
public class ActivityExecutor : ComponentBase
{
    /// <summary>
    /// By default the condition returns Proceed, so an attempt starts at once. A Delay or Retry
    /// result makes the attempt poll again every ExecutionConditionCheckInterval.
    /// </summary>
    public Func<Task<ActivityDirective>> ExecutionConditionHandler { get; protected set; } = ()=>Task.FromResult(DefaultActivityConditionCheckResultDirective);
    public TimeSpan ExecutionConditionCheckInterval { get; protected set; } = TimeSpan.FromSeconds(10);
    public Func<Task<ActivityDirective>> HealthCheckHandler { get; protected set; } = ()=>Task.FromResult(DefaultActivityHealthCheckResultDirective);
    public TimeSpan HealthCheckInterval { get; protected set; } = TimeSpan.FromSeconds(10);
    /// <summary>
    /// The default policy asks for a retry on every exception the activity throws. A per-call
    /// exception handler replaces this one instead of being combined with it.
    /// </summary>
    public Func<Exception,Task<ActivityDirective>> ExceptionHandler { get; protected set; } = exception => Task.FromResult(new ActivityDirective {SuggestedFlow = ActivityFlow.Retry});
    public Func<Task<bool>> CleanupHandler { get; protected set; } = () => Task.FromResult(true);
    /// <summary>
    /// Applies to each attempt separately, not to the whole retry loop, because every call of _do
    /// starts its own timeout task.
    /// </summary>
    public TimeSpan ExecutionTimeout { get; protected set; } = TimeSpan.FromSeconds(60);
    public TimeSpan RetryDelay { get; protected set; } = TimeSpan.Zero;
    /// <summary>
    /// Number of retries after the first attempt. It is zero by default, so a failed attempt is not
    /// repeated unless a builder or caller sets it.
    /// </summary>
    public uint RetryCount { get; protected set; }
    public LogLevel LogLevel { get; protected set; } = LogLevel.Debug;
    /// <summary>
    /// ORed with the per-call flag, so true here turns on activity exception logging for every call
    /// made through the instance overload.
    /// </summary>
    public bool LogActivityExceptions { get; protected set; } = true;
    public ILogger Logger { get; protected set; }
    public CancellationToken CancellationToken { get; protected set; }
        

    static readonly ActivityDirective DefaultSuccessfulActivityResultDirective = new ActivityDirective { SuggestedFlow = ActivityFlow.Proceed, Comments = "Execution completed." };
    private static readonly ActivityDirective DefaultActivityConditionCheckResultDirective = new ActivityDirective { SuggestedFlow = ActivityFlow.Proceed, Comments = "Default behaviour for unhandled activity condition check." };
    private static readonly ActivityDirective DefaultActivityHealthCheckResultDirective = new ActivityDirective { SuggestedFlow = ActivityFlow.Proceed, Comments = "Default behaviour for unhandled activity health check." };
    /// <summary>
    /// This is the result of the timeout task. Because it asks for Retry, a timed-out attempt is
    /// repeated while retries remain.
    /// </summary>
    static readonly ActivityDirective DefaultActivityTimeoutDirective = new ActivityDirective { SuggestedFlow = ActivityFlow.Retry, Comments = "Default behaviour for timed-out activity." };
    static readonly ActivityDirective DefaultActivityCancelDirective = new ActivityDirective { SuggestedFlow = ActivityFlow.Cancel, Comments = "Default behaviour for canceled activity." };
    /// <summary>
    /// Replaces a Retry directive once the retry limit is passed, so the final flow becomes Abort.
    /// </summary>
    static readonly ActivityDirective DefaultMaximumRetryCountReachedDirective = new ActivityDirective { SuggestedFlow = ActivityFlow.Abort, Comments = "Maximum number of retries reached!" };
    /// <summary>
    /// Used when the activity throws OperationCanceledException while the caller's token is not
    /// cancelled, for example after the timeout won and cancelled the attempt's own token; asking
    /// for Retry keeps that case retryable.
    /// </summary>
    static readonly ActivityDirective DefaultActivityNotCompletedDirective = new ActivityDirective { SuggestedFlow = ActivityFlow.Retry, Comments = "Activity can not be completed!" };

    /// <summary>
    /// The constructor is private, so code outside this class gets an instance through
    /// Create().Build() or Try(...).Build().
    /// </summary>
    private ActivityExecutor()
    {            
    }

    /// <summary>
    /// Starts a typed builder that keeps the activity, so its ExecuteAsync can run it with the
    /// builder's settings.
    /// </summary>
    public static Builder<TResult> Try<TResult>(
        Func<CancellationToken, Task<TResult>> activity)
    {
        return new Builder<TResult>(activity);
    }
    /// <summary>
    /// Starts an untyped builder. Its Build returns an executor whose TryActivityAsync takes the
    /// activity on each call.
    /// </summary>
    public static Builder Create()
    {
        return new Builder();
    }
        
    /// <summary>
    /// Merges per-call arguments with this instance's settings, then delegates to the static
    /// overload. A zero or default value counts as unset, so an explicit TimeSpan.Zero timeout, a
    /// retryCount of 0 or CancellationToken.None cannot override a non-zero instance value.
    /// activityName defaults to the caller's member name.
    /// </summary>
    public async Task<TResult> TryActivityAsync<TResult>(
        Func<CancellationToken, Task<TResult>> activityHandler,
            
        [System.Runtime.CompilerServices.CallerMemberName] string activityName = null,
        Func<Task<ActivityDirective>> executionConditionHandler = null,//We can skip this activity and return the default.
        Func<Task<ActivityDirective>> healthCheckHandler = null,
        Func<Exception, Task<ActivityDirective>> exceptionHandler = null,
        Func<TResult, Task<bool>> resultValidationHandler = null,
        Func<Task<bool>> cleanupHandler = null,

        //Runtime settings
        TimeSpan executionTimeout = default(TimeSpan),
        uint retryCount = 0,
        uint retryDelayInMilliseconds = 0,
        ILogger logger = null, LogLevel logLevel = LogLevel.Debug, bool logActivityExceptions = false,
        CancellationToken ct = default(CancellationToken))
    {
        // When both conditions exist, both are awaited on every check, the instance one first, and
        // the instance result wins unless it is Proceed. Example: instance Delay and per-call
        // Abort give Delay, so the attempt keeps polling; instance Proceed and per-call Abort give
        // Abort.
        var effectiveExecutionConditionHandler = executionConditionHandler is null ? ExecutionConditionHandler : async () =>
        {
            var primaryExecutionConditionCheckResult= await ExecutionConditionHandler();
            var secondaryExecutionConditionCheckResult= await executionConditionHandler();

            return primaryExecutionConditionCheckResult.SuggestedFlow!=ActivityFlow.Proceed?primaryExecutionConditionCheckResult:secondaryExecutionConditionCheckResult;
        };
        // Uses the same precedence as the condition check: both handlers run, and the per-call
        // result counts only when the instance result is Proceed.
        var effectiveHealthCheckHandler = healthCheckHandler is null ? this.HealthCheckHandler : async () =>
        {
            var primaryHealthCheckResult = await HealthCheckHandler();
            var secondaryHealthCheckResult = await healthCheckHandler();

            return primaryHealthCheckResult.SuggestedFlow!=ActivityFlow.Proceed?primaryHealthCheckResult:secondaryHealthCheckResult;
        };
        var effectiveExceptionHandler = exceptionHandler is null ? ExceptionHandler : async (Exception exception) =>
        {
            var secondaryExceptionHandlingResult = await exceptionHandler(exception);

            return secondaryExceptionHandlingResult;
        };
        // The per-call cleanup runs before the instance cleanup, both always run, and the combined
        // result is true only when both return true.
        var effectiveCleanupHandler = cleanupHandler is null ? CleanupHandler : async () =>
        {
            var secondaryCleanupResult= await cleanupHandler();
            var primaryCleanupResult = await CleanupHandler();

            return primaryCleanupResult && secondaryCleanupResult;
        };

        // Example of the fallbacks: a default executionTimeout becomes the instance's 60 seconds,
        // and a retryDelayInMilliseconds of 0 with a RetryDelay of 1.5 seconds becomes 1500. The
        // condition and health intervals always come from the instance.
        return await TryActivityAsync(
            activityName,
            activityHandler,
            executionTimeout == default(TimeSpan) ? ExecutionTimeout : executionTimeout,
            effectiveExecutionConditionHandler,
            ExecutionConditionCheckInterval,
            effectiveHealthCheckHandler,
            HealthCheckInterval,
            effectiveExceptionHandler,
            resultValidationHandler ?? ((TResult activityResult) => Task.FromResult(true)),
            effectiveCleanupHandler,
            retryCount != 0 ? retryCount : RetryCount,
            retryDelayInMilliseconds == 0 ? (uint)RetryDelay.TotalMilliseconds : retryDelayInMilliseconds,
            logger??Logger,logLevel,logActivityExceptions||LogActivityExceptions,ct!= default(CancellationToken)?ct:CancellationToken);
    }

    /// <summary>
    /// Every handler is invoked without a null check, so callers of this overload must supply all
    /// of them. The exception handler, result check and cleanup are awaited inside each attempt.
    /// </summary>
    public static async Task<TResult> TryActivityAsync<TResult>(string activityName,
        Func<CancellationToken, Task<TResult>> activityHandler,
        TimeSpan executionTimeout,
        Func<Task<ActivityDirective>> executionConditionHandler,
        TimeSpan executionConditionCheckInterval,
        Func<Task<ActivityDirective>> healthCheckHandler,
        TimeSpan healthCheckInterval,
        Func<Exception, Task<ActivityDirective>> exceptionHandler,
        Func<TResult, Task<bool>> resultValidationHandler,
        Func<Task<bool>> cleanupHandler,
        uint retryCount = 0, uint retryDelayInMilliseconds = 0,
        ILogger logger = null, LogLevel logLevel = LogLevel.Debug, bool logActivityExceptions = false,
        CancellationToken ct = default(CancellationToken)
    )
    {
        // Counts retries, not attempts; the first attempt does not increment it.
        int retryNumber = 0;
        var activityExecutionResult = await _do();

        while(!activityExecutionResult.Item2)
        {
            // The loop stops on any directive other than Retry, including null, without using up a
            // retry, because || short-circuits before the increment. Example with retryCount 2:
            // Retry failures raise retryNumber to 1 and then 2, both allowed, and the third
            // failure makes it 3 > 2, so three attempts run in total.
            if(activityExecutionResult.Item4?.SuggestedFlow != ActivityFlow.Retry ||
                ++retryNumber>retryCount ||
                ct.IsCancellationRequested)
            { 
                break; 
            }

            var activityRetryDelay=TimeSpan.FromMilliseconds(
                retryDelayInMilliseconds);
            LogActivityEvent(
                logger, 
                LogLevel.Warning, 
                logLevel,
                $"'{activityName}' failed and will be retried in {activityRetryDelay}. Case: {activityExecutionResult.Item4.Comments}");

            // If ct is cancelled during this delay, TaskCanceledException leaves the method here
            // and skips the final directive handling below.
            await Task.Delay(activityRetryDelay, ct);
                
            LogActivityEvent(
                logger, 
                LogLevel.Warning, 
                logLevel,
                $"'{activityName}' is being retried. Number of retries: {retryNumber}/{retryCount}");

            activityExecutionResult = await _do();
        }
        
        if (activityExecutionResult.Item2)
            LogActivityEvent(
                logger, 
                LogLevel.Information, 
                logLevel,
                $"'{activityName}' is succeeded.");
        else
        {
            // A null directive means an exception escaped the attempt's inner handling, for
            // example from the health check or the exception handler, and TryAtomicAsync returned
            // the default tuple; that case is treated as Abort.
            activityExecutionResult.Item4 ??= new ActivityDirective { SuggestedFlow = ActivityFlow.Abort, Comments = "Activity failed with an unhandled exception." };

            // retryNumber can exceed retryCount only when the loop broke on the retry limit, so a
            // failure that is still retryable is reported as Abort with the maximum-retries
            // comment.
            if(activityExecutionResult.Item4.SuggestedFlow==ActivityFlow.Retry && retryNumber>retryCount)
            {
                activityExecutionResult.Item4 = DefaultMaximumRetryCountReachedDirective;
            }

            // Any flow value outside the listed cases throws ArgumentOutOfRangeException here,
            // before anything is logged.
            string suggestedFlowActionPostfix = activityExecutionResult.Item4.SuggestedFlow switch
            {
                ActivityFlow.Proceed => "proceeded",
                ActivityFlow.Delay => "delayed",
                ActivityFlow.Retry => "retried",
                ActivityFlow.Abort => "aborted",
                ActivityFlow.Cancel => "canceled",
                ActivityFlow.Restart => "restarted",
                ActivityFlow.Throw => "treated as known failure that is handled at an upper level",
                _ => throw new ArgumentOutOfRangeException()
            };
            LogActivityEvent(
                logger, 
                LogLevel.Warning, 
                logLevel,
                string.IsNullOrWhiteSpace(activityExecutionResult.Item4.Comments)?$"'{activityName}' is failed and suggested to be {suggestedFlowActionPostfix}.":$"'{activityName}' is failed and suggested to be {suggestedFlowActionPostfix}. Case: {activityExecutionResult.Item4.Comments}"
                );

            // Cancellation takes precedence over the directive: once ct is cancelled, even an
            // Abort result throws OperationCanceledException.
            if (activityExecutionResult.Item4.SuggestedFlow==ActivityFlow.Cancel || ct.IsCancellationRequested)
            {
                throw new OperationCanceledException(ct);
            }

            // Throw rethrows the exception the attempt captured. With no captured exception, as
            // when a condition check itself returned Throw, execution falls through and default is
            // returned.
            if (activityExecutionResult.Item4.SuggestedFlow==ActivityFlow.Throw && activityExecutionResult.Item3 != null)
            {
                throw activityExecutionResult.Item3;
            }
        }

        // On every failure that reaches this line, Item1 is default(TResult), because each failing
        // tuple is built with a default result.
        return activityExecutionResult.Item1;

        // Runs one attempt and returns (result, succeeded, exception, directive). tokenSource
        // belongs to this attempt only: cancelling it stops the timeout task and the activity
        // without touching ct, while the linked token still follows ct.
        async Task<(TResult, bool, Exception, ActivityDirective)> _do()
        {
            using var tokenSource = new CancellationTokenSource();
            using var linkedTokenSource = CancellationTokenSource.CreateLinkedTokenSource(tokenSource.Token, ct);

            var linkedCancellationToken = linkedTokenSource.Token;
            
            // This check runs before any task starts, so an already-cancelled ct returns Cancel
            // without calling the handlers or the cleanup.
            if (linkedCancellationToken.IsCancellationRequested)
            {
                return (default, false, new OperationCanceledException(), DefaultActivityCancelDirective);                  
            }

            Task<(TResult,bool, Exception, ActivityDirective)> executionTimeoutTask = null;
            // The timeout task always resolves to a failed Retry tuple, even when its delay is cut
            // short; that result matters only if this task wins the race. Because it gets the
            // linked token, Task.Run cancels it outright if the token is already set when it is
            // scheduled.
            executionTimeoutTask = Task.Run<(TResult, bool, Exception, ActivityDirective)>(async () =>
            {
                try
                {
                    //We can actually use the cancellation token here as well, and, that's what we're doing.
                    await Task.Delay(executionTimeout, linkedCancellationToken);
                }
                catch (Exception)
                {
                }

                // Logs only when the full timeout elapsed, not when the attempt's own token
                // stopped the delay after the activity finished first.
                if(!linkedCancellationToken.IsCancellationRequested)
                    LogActivityEvent(
                        logger, 
                        LogLevel.Warning, 
                        logLevel,
                        $"'{activityName}' is timed-out: {executionTimeout}.");
                
                return (default, false, new TimeoutException(), DefaultActivityTimeoutDirective);                  
            }, linkedCancellationToken);
                
            Task<(TResult,bool, Exception, ActivityDirective)> activityTask =null;
            activityTask=Task.Run(async () =>
            {
                // This first condition call is outside TryAtomicAsync, so an exception from it
                // faults activityTask and becomes an Abort result in the catch after Task.WhenAny.
                var executionConditionCheckResult = await executionConditionHandler();
                    
                // TryAtomicAsync turns any other exception from the later condition checks, the
                // health checks or the exception handler into a default tuple with a null
                // directive. TaskCanceledException is not caught and faults the task instead.
                return await TryAtomicAsync(async () =>
                {
                    // Delay and Retry both mean wait and ask again. The timeout task is already
                    // running, so time spent polling here counts against executionTimeout, and
                    // Task.Delay throws once the linked token is cancelled.
                    while (!linkedCancellationToken.IsCancellationRequested &&
                           (executionConditionCheckResult.SuggestedFlow == ActivityFlow.Delay ||
                            executionConditionCheckResult.SuggestedFlow == ActivityFlow.Retry))
                    {
                        await Task.Delay(executionConditionCheckInterval, linkedCancellationToken);

                        executionConditionCheckResult = await executionConditionHandler();

                        LogActivityEvent(
                            logger,
                            LogLevel.Information,
                            logLevel,
                            $"'{activityName}' precondition check result: {executionConditionCheckResult.SuggestedFlow}:{executionConditionCheckResult.Comments}.");
                    }

                    // Any other flow, such as Abort, Cancel, Throw or Restart, ends the attempt
                    // unsuccessfully with the condition's own directive, so the retry loop acts on
                    // it.
                    if (executionConditionCheckResult.SuggestedFlow != ActivityFlow.Proceed)
                    {
                        var primaryActivityResult = default(TResult);
                        return (primaryActivityResult, false, (Exception)null, executionConditionCheckResult);
                    }

                    var healthCheckResult = await healthCheckHandler();
                    // Follows the same waiting rule as the condition check, but does not log each
                    // poll.
                    while (!linkedCancellationToken.IsCancellationRequested &&
                           (healthCheckResult.SuggestedFlow == ActivityFlow.Delay ||
                            healthCheckResult.SuggestedFlow == ActivityFlow.Retry))
                    {
                        await Task.Delay(healthCheckInterval, linkedCancellationToken);

                        healthCheckResult = await healthCheckHandler();
                    }

                    if (healthCheckResult.SuggestedFlow != ActivityFlow.Proceed)
                    {
                        return (default(TResult), false, (Exception)null, healthCheckResult);
                    }

                    LogActivityEvent(
                        logger,
                        LogLevel.Information,
                        logLevel,
                        $"'{activityName}' is started.");

                    try
                    {
                        // The activity receives the linked token, so it is asked to stop when the
                        // timeout wins or when ct is cancelled.
                        var primaryActivityResult = await activityHandler(linkedCancellationToken);

                        // A failed validation yields Abort, so an invalid result is not retried.
                        if (!await resultValidationHandler(primaryActivityResult))
                        {
                            return (default(TResult), false, (Exception)null,
                                new ActivityDirective { SuggestedFlow = ActivityFlow.Abort, Comments = "Activity result is not valid." });
                        }

                        return (primaryActivityResult, true, (Exception)null,
                            DefaultSuccessfulActivityResultDirective);
                    }
                    catch (Exception exception)
                    {
                        ActivityDirective activityExceptionHandlingResult;

                        // Cancellation that does not come from ct, such as the attempt's own token
                        // after a timeout, bypasses the exception handler and yields the retryable
                        // not-completed directive. Cancellation from ct goes to the exception
                        // handler like any other exception.
                        if (exception is OperationCanceledException && !ct.IsCancellationRequested)
                        {
                            activityExceptionHandlingResult = DefaultActivityNotCompletedDirective;//Activity can not be completed on this level.
                        }
                        else
                        {
                            activityExceptionHandlingResult = await exceptionHandler(exception);
                        }

                        // This flag controls only this log; TryAtomicAsync logs the exceptions it
                        // catches regardless.
                        if (logActivityExceptions)
                        {
                            LogActivityException(exception, logger, LogLevel.Error,
                                logLevel, $"{activityName} encountered an exception!");
                        }

                        var primaryActivityResult = default(TResult);
                        return (primaryActivityResult, false, exception, activityExceptionHandlingResult);
                    }
                }, activityName, "main", logger);
            }, linkedCancellationToken);
            
            try
            {
                // Whichever task finishes first decides the attempt, so a slow activity loses to
                // the timeout's Retry tuple even if it would have succeeded later.
                var firstDoneTask = await Task.WhenAny(activityTask, executionTimeoutTask);
                var activityExecutionResult = default((TResult activityResult, bool succeed, Exception exception, ActivityDirective activityExceptionHandlingResult));

                try
                {
                    activityExecutionResult = await firstDoneTask;
                }
                catch (Exception anyOtherException)
                {
                    // A faulted or cancelled winner becomes Abort, which ends the retry loop; the
                    // exception item stays null, and the exception appears only in the comment
                    // text.
                    activityExecutionResult.activityResult = default;
                    activityExecutionResult.succeed = false;
                    activityExecutionResult.activityExceptionHandlingResult = new ActivityDirective
                    {
                        SuggestedFlow = ActivityFlow.Abort,
                        Comments = $"unrecoverable unhandled exception: {anyOtherException}!"
                    };
                }

                // Cancelling the attempt's token stops the losing task: it ends the timeout delay
                // or signals the activity through the linked token.
                tokenSource.Cancel();

                try
                {
                    // A still-running activity is swapped for a completed task, so this wait
                    // covers only the timeout task and never blocks on a slow activity.
                    try
                    {
                        // A cancelled loser is expected here; a faulted winner is already the Abort
                        // result above, so its exception is not thrown again.
                        await Task.WhenAll(activityTask.IsCompleted ? activityTask : Task.CompletedTask, executionTimeoutTask);
                    }
                    catch (Exception)
                    {
                    }
                }
                finally
                {
                    tokenSource.Dispose();

                    // Cleanup runs once per attempt that got past the initial cancellation check,
                    // on success or failure and before any retry delay.
                    await cleanupHandler();
                }

                // TaskStatus values below RanToCompletion are the unfinished states, so this asks
                // whether either task is still running.
                if (activityTask.Status<TaskStatus.RanToCompletion || executionTimeoutTask.Status<TaskStatus.RanToCompletion)
                {
                    // Polls every 5 ms, at most 10 times. Task.Delay takes ct, so a cancellation
                    // of ct throws out of _do here.
                    for(var i=0;activityTask.Status<TaskStatus.RanToCompletion && i < 10; i++)//Waiting for a maximum of 50ms for the activity to stop.
                    {
                        await Task.Delay(5, ct);
                    }

                    // Only a warning is logged; the attempt's result is still returned while the
                    // activity keeps running.
                    if (activityTask.Status<TaskStatus.RanToCompletion)
                    {
                        LogActivityEvent(
                            logger,
                            LogLevel.Warning,
                            logLevel,
                            $"'{activityName}' is blocking the execution, check its implementation!");
                    }
                    
                    for(var i=0; executionTimeoutTask.Status < TaskStatus.RanToCompletion && i < 10; i++)//Waiting for a maximum of 50ms for the activity timeout checker to stop.
                    {
                        await Task.Delay(5, ct);
                    }

                    if (executionTimeoutTask.Status < TaskStatus.RanToCompletion)
                    {
                        LogActivityEvent(
                            logger,
                            LogLevel.Warning,
                            logLevel,
                            $"'{activityName}'s timeout task is blocking the execution, check its implementation!");
                    }
                }

                return activityExecutionResult;
            }
            finally
            {
                // Task.Dispose throws on a task that has not completed, so the activity task,
                // which may still be running, is disposed only once IsCompleted is true.
                if (activityTask?.IsCompleted == true) activityTask.Dispose();
                executionTimeoutTask?.Dispose();
            }
        }
    }

    /// <summary>
    /// Runs one step and converts any exception other than TaskCanceledException into an Error log
    /// plus default(TOut). For the attempt tuple that default is (default, false, null, null),
    /// which the retry loop reads as a failure without a directive.
    /// </summary>
    private static async Task<TOut> TryAtomicAsync<TOut>(Func<Task<TOut>> handler,
        string activityDescriptor, string atomicActivityDescriptor,
        ILogger logger)
    {
        try
        {
            return await handler();
        }
        catch (Exception exception) when (!(exception is TaskCanceledException)) //Note: TaskCanceledException is temporarily ignored.  
        {
            //Eat any exception while doing non-main activity(i.e. health check, etc..),
            //and leave an error trace.    
            LogActivityException(exception, logger, LogLevel.Error, LogLevel.Error,
                $"'{activityDescriptor}' failed while performing {atomicActivityDescriptor} operation: '{exception.Message}'");

            return default(TOut);//Default result failure.
        }
    }

    private static void LogActivityEvent(
        ILogger logger,
        LogLevel messageLogLevel,
        LogLevel requestedLogLevel,
        string message)
    {
        // Logs only at or above the requested level and only when a logger is given. Example: with
        // Warning requested, Information messages such as "is started" are dropped, while retry
        // warnings are kept.
        if (messageLogLevel>=requestedLogLevel&&logger is not null)
            logger.Log(messageLogLevel, message);
    }

    private static void LogActivityException(
        Exception exception,
        ILogger logger,
        LogLevel messageLogLevel,
        LogLevel requestedLogLevel,
        string message)
    {
        // Unlike LogActivityEvent, this passes the logger on even when it is null. TryAtomicAsync
        // uses Error for both levels, so its exceptions always pass this check.
        if (messageLogLevel>=requestedLogLevel)
            exception.Log(message, logger);
    }

    /// <summary>
    /// Fills in a new executor's settings. Each With method overwrites any earlier value and
    /// returns the same builder, and Build hands out that same executor, so later builder calls
    /// still change it.
    /// </summary>
    public class Builder
    {
        private readonly ActivityExecutor _activityExecutor = new ();

        public Builder WithConditionalStart(
            Func<Task<ActivityDirective>> conditionHandler, 
            TimeSpan checkInterval = default(TimeSpan))
        {
            this._activityExecutor.ExecutionConditionHandler = conditionHandler;
            // A default interval keeps the current one, which is 10 seconds unless it was set
            // earlier.
            this._activityExecutor.ExecutionConditionCheckInterval = checkInterval==default(TimeSpan) ? this._activityExecutor.ExecutionConditionCheckInterval : checkInterval;

            return this;
        }
        public Builder WithHealthCheck(
            Func<Task<ActivityDirective>> healthCheckHandler, 
            TimeSpan checkInterval= default(TimeSpan))
        {
            this._activityExecutor.HealthCheckHandler = healthCheckHandler;
            // A default interval keeps the current health check interval.
            this._activityExecutor.HealthCheckInterval = checkInterval==default(TimeSpan) ? this._activityExecutor.HealthCheckInterval : checkInterval;
            
            return this;
        }
        private Func<Task<bool>> _activityResultValidationHandler;
        public Builder WithResultCheck(
            Func<Task<bool>> activityResultValidationHandler)
        {
            this._activityResultValidationHandler = activityResultValidationHandler;

            return this;
        }
        /// <summary>
        /// Replaces the default policy that retries every exception.
        /// </summary>
        public Builder WithExceptionHandling(
            Func<Exception, Task<ActivityDirective>> exceptionHandler)
        {
            this._activityExecutor.ExceptionHandler = exceptionHandler;

            return this;
        }
        public Builder WithCleanup(Func<Task<bool>> cleanupHandler)
        {
            this._activityExecutor.CleanupHandler = cleanupHandler;

            return this;
        }
        /// <summary>
        /// Used only when a call passes no token of its own.
        /// </summary>
        public Builder WithCancellation(CancellationToken cancellationToken)
        {
            this._activityExecutor.CancellationToken = cancellationToken;

            return this;
        }
        public Builder WithRetry(
            uint retryCount)
        {
            this._activityExecutor.RetryCount = retryCount;

            return this;
        }
        /// <summary>
        /// The delay is applied between attempts, converted to whole milliseconds.
        /// </summary>
        public Builder WithRetry(
            uint retryCount, TimeSpan retryDelay)
        {
            this._activityExecutor.RetryCount = retryCount;
            this._activityExecutor.RetryDelay = retryDelay;

            return this;
        }
        public Builder WithTimeout(TimeSpan timeout)
        {
            this._activityExecutor.ExecutionTimeout = timeout;
            return this;
        }
        /// <summary>
        /// The logger becomes the fallback for calls that pass none.
        /// </summary>
        public Builder WithLogging(
            ILogger logger,
            LogLevel logLevel)
        {
            this._activityExecutor.Logger = logger;
            this._activityExecutor.LogLevel = logLevel;

            return this;
        }
        public ActivityExecutor Build()
        {
            return this._activityExecutor;
        }
    }

    /// <summary>
    /// Offers the same settings as Builder, plus the activity and its name, so ExecuteAsync can run
    /// the activity directly.
    /// </summary>
    public class Builder<TActivityResult>
    {
        private readonly ActivityExecutor _activityExecutor = new ();
        private readonly Func<CancellationToken, Task<TActivityResult>> _activityHandler;
        /// <summary>
        /// The value "Anonymous" serves as the not-set marker that ExecuteAsync checks.
        /// </summary>
        private string _activityName = "Anonymous";

        public Builder(Func<CancellationToken, Task<TActivityResult>> activityHandler)
        {
            _activityHandler = activityHandler;
        }

        /// <summary>
        /// Setting the name to "Anonymous" explicitly cannot be told apart from leaving it unset.
        /// </summary>
        public Builder<TActivityResult> WitName(
            string activityName)
        {
            _activityName = activityName;

            return this;
        }
        public Builder<TActivityResult> WithConditionalStart(
            Func<Task<ActivityDirective>> conditionHandler,
            TimeSpan checkInterval = default(TimeSpan))
        {
            this._activityExecutor.ExecutionConditionHandler = conditionHandler;
            this._activityExecutor.ExecutionConditionCheckInterval = checkInterval == default(TimeSpan) ? this._activityExecutor.ExecutionConditionCheckInterval : checkInterval;

            return this;
        }
        public Builder<TActivityResult> WithHealthCheck(
            Func<Task<ActivityDirective>> healthCheckHandler,
            TimeSpan checkInterval = default(TimeSpan))
        {
            this._activityExecutor.HealthCheckHandler = healthCheckHandler;
            this._activityExecutor.HealthCheckInterval = checkInterval == default(TimeSpan) ? this._activityExecutor.HealthCheckInterval : checkInterval;

            return this;
        }
        public Builder<TActivityResult> WithExceptionHandling(
            Func<Exception, Task<ActivityDirective>> exceptionHandler)
        {
            this._activityExecutor.ExceptionHandler = exceptionHandler;
            
            return this;
        }

        private Func<TActivityResult, Task<bool>> _activityResultValidationHandler;
        /// <summary>
        /// Stored on the builder, not on the executor, and passed per call by ExecuteAsync.
        /// </summary>
        public Builder<TActivityResult> WithResultCheck(
            Func<TActivityResult, Task<bool>> activityResultValidationHandler)
        {
            this._activityResultValidationHandler = activityResultValidationHandler;

            return this;
        }
        public Builder<TActivityResult> WithCleanup(Func<Task<bool>> cleanupHandler)
        {
            this._activityExecutor.CleanupHandler = cleanupHandler;

            return this;
        }
        public Builder<TActivityResult> WithCancellation(CancellationToken cancellationToken)
        {
            this._activityExecutor.CancellationToken = cancellationToken;

            return this;
        }
        public Builder<TActivityResult> WithRetry(
            uint retryCount)
        {
            this._activityExecutor.RetryCount = retryCount;

            return this;
        }
        public Builder<TActivityResult> WithRetry(
            uint retryCount, TimeSpan retryDelay)
        {
            this._activityExecutor.RetryCount = retryCount;
            this._activityExecutor.RetryDelay = retryDelay;

            return this;
        }
        public Builder<TActivityResult> WithTimeout(TimeSpan timeout)
        {
            this._activityExecutor.ExecutionTimeout = timeout;
            return this;
        }
        public Builder<TActivityResult> WithLogging(
            ILogger logger,
            LogLevel logLevel)
        {
            this._activityExecutor.Logger = logger;
            this._activityExecutor.LogLevel = logLevel;

            return this;
        }
        
        /// <summary>
        /// Returns the configured executor without the activity; run an activity on it with
        /// TryActivityAsync.
        /// </summary>
        public ActivityExecutor Build()
        {
            return this._activityExecutor;
        }

        /// <summary>
        /// Runs the activity through the instance TryActivityAsync, passing only a name and the
        /// result check, so every other setting falls back to the executor's. The name is the
        /// WitName value, otherwise the calling member's name, otherwise "Anonymous". Each call
        /// starts a fresh retry loop.
        /// </summary>
        public async Task<TActivityResult> ExecuteAsync([System.Runtime.CompilerServices.CallerMemberName] string activityName = null)
        {
            return await _activityExecutor.TryActivityAsync(_activityHandler,_activityName=="Anonymous"?(activityName??_activityName):_activityName, resultValidationHandler: this._activityResultValidationHandler);
        }
    }
}
