/*
 * Runs an asynchronous activity under supervision: it waits for a start-condition check and a
 * health check, races the activity against a timeout, turns each failure into an ActivityFlow
 * directive, retries while that directive says Retry, and runs a cleanup handler after each
 * attempt. Two fluent builders configure one ActivityExecutor through its protected setters, and
 * the generic builder also holds the activity and runs it with ExecuteAsync. The instance
 * TryActivityAsync merges per-call handlers with the executor's own and fills in defaults, then
 * calls the static TryActivityAsync, whose retry loop calls a local function that makes one
 * attempt. Each attempt has its own token source linked to the caller's token and cancels it once
 * the race is decided. A final failure surfaces as an OperationCanceledException when cancelled,
 * as the captured exception for a Throw directive, and otherwise as the default value of the
 * result type.
 */
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Extensions;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Common.Tools;

#region Supplemental Models

/// <summary>
/// The flow that a check, a handler or a failed attempt suggests to the executor. In the start and
/// health gates, Proceed lets the attempt continue, Delay and Retry poll again, and any other value
/// ends the attempt. On a failed attempt, only Retry starts another one. The numeric values are not
/// in declaration order. The switch in the static TryActivityAsync names each member and throws
/// ArgumentOutOfRangeException for any other value.
/// </summary>
public enum ActivityFlow
{
    /// <summary>
    /// Being 0, this is default(ActivityFlow).
    /// </summary>
    Proceed = 0,

    /// <summary>
    /// In a gate, this waits one check interval and asks again. As the final directive of a failed
    /// attempt it is not retried, and the caller gets the default result.
    /// </summary>
    Delay = 2,
    /// <summary>
    /// In a gate it polls again, like Delay. On a failed attempt it is the only flow that lets the
    /// retry loop start another attempt, at most retryCount extra times.
    /// </summary>
    Retry = 3,
    /// <summary>
    /// Ends the call with the default result and no exception, after a warning is logged.
    /// </summary>
    Abort = 4,
    /// <summary>
    /// Makes the static TryActivityAsync throw OperationCanceledException after the failure is
    /// logged.
    /// </summary>
    Cancel = 6,
    /// <summary>
    /// Has no handling of its own beyond the log wording, so it ends the call like Abort.
    /// </summary>
    Restart = 7,
    /// <summary>
    /// Rethrows the exception captured from the activity when there is one. Without one, the call
    /// returns the default result.
    /// </summary>
    Throw = 5,
}


#endregion

/// <summary>
///     This class has been developed to provide robust execution management of the defined activities.
///     WARNING: This has not been tested extensively yet!
/// </summary>
public class ActivityExecutor
    : ComponentBase
{
    #region Attributes
    #region Constant/Readonly
    #region State

    /// <summary>
    /// Returned with a successful result. Because Success is true, the retry loop and the failure
    /// branch never look at its flow.
    /// </summary>
    private static readonly ActivityDirective DefaultSuccessfulActivityResultDirective = new
                                                                                         ActivityDirective {
                                                                                                               SuggestedFlow =
                                                                                                                   ActivityFlow
                                                                                                                      .Proceed,
                                                                                                               Comments
                                                                                                                   =
                                                                                                                   "Execution completed.",
                                                                                                           };

    /// <summary>
    /// Returned by the default ExecutionConditionHandler, so an executor with no configured start
    /// condition starts the activity at once.
    /// </summary>
    private static readonly ActivityDirective DefaultActivityConditionCheckResultDirective = new
                                                                                             ActivityDirective {
                                                                                                                   SuggestedFlow
                                                                                                                       =
                                                                                                                       ActivityFlow
                                                                                                                          .Proceed,
                                                                                                                   Comments
                                                                                                                       =
                                                                                                                       "Default behaviour for unhandled activity condition check.",
                                                                                                               };

    /// <summary>
    /// Returned by the default HealthCheckHandler, so without a configured health check the
    /// activity runs right after the start gate.
    /// </summary>
    private static readonly ActivityDirective DefaultActivityHealthCheckResultDirective = new
                                                                                            ActivityDirective {
                                                                                                                  SuggestedFlow
                                                                                                                      =
                                                                                                                      ActivityFlow
                                                                                                                         .Proceed,
                                                                                                                  Comments
                                                                                                                      =
                                                                                                                      "Default behaviour for unhandled activity health check.",
                                                                                                              };


    /// <summary>
    /// The result of the timeout task when it finishes first. Because its flow is Retry, a
    /// timed-out attempt is tried again while retries remain.
    /// </summary>
    private static readonly ActivityDirective DefaultActivityTimeoutDirective = new ActivityDirective {
                                                                                                          SuggestedFlow
                                                                                                              =
                                                                                                              ActivityFlow
                                                                                                                 .Retry,
                                                                                                          Comments =
                                                                                                              "Default behaviour for timed-out activity.",
                                                                                                      };

    /// <summary>
    /// Used when the linked token is already cancelled before an attempt starts. Its Cancel flow
    /// makes the static method throw OperationCanceledException.
    /// </summary>
    private static readonly ActivityDirective DefaultActivityCancelDirective = new ActivityDirective {
                                                                                                          SuggestedFlow
                                                                                                              =
                                                                                                              ActivityFlow
                                                                                                                 .Cancel,
                                                                                                          Comments =
                                                                                                              "Default behaviour for canceled activity.",
                                                                                                      };

    /// <summary>
    /// Replaces a Retry directive once retryNumber has gone past retryCount. With retryCount 2, the
    /// third failed Retry attempt raises retryNumber to 3, the loop stops, and this Abort directive
    /// is logged instead.
    /// </summary>
    private static readonly ActivityDirective DefaultMaximumRetryCountReachedDirective = new
                                                                                        ActivityDirective {
                                                                                                              SuggestedFlow
                                                                                                                  =
                                                                                                                  ActivityFlow
                                                                                                                     .Abort,
                                                                                                              Comments
                                                                                                                  =
                                                                                                                  "Maximum number of retries reached!",
                                                                                                          };

    /// <summary>
    /// Assigned when the activity throws OperationCanceledException while the caller's token is not
    /// cancelled. Being Retry, such an attempt is retried without asking the exception handler.
    /// </summary>
    private static readonly ActivityDirective DefaultActivityNotCompletedDirective = new
                                                                                     ActivityDirective {
                                                                                                           SuggestedFlow
                                                                                                               =
                                                                                                               ActivityFlow
                                                                                                                  .Retry,
                                                                                                           Comments =
                                                                                                               "Activity can not be completed!",
                                                                                                       };


    #endregion

    #endregion
    #endregion

    #region Static/Shared/Constructors
    #region State

    /// <summary>
    /// Fluent setup for an executor that has no activity bound to it. Every With method changes the
    /// single executor created with the builder. Build returns that same instance, so calls made
    /// after Build still change it.
    /// </summary>
    public class Builder
    {
        /// <summary>
        /// Created through the private constructor, which a nested class is allowed to call.
        /// </summary>
        private readonly ActivityExecutor _activityExecutor = new();

        private Func<Task<bool>>? _activityResultValidationHandler;

        #region Functionality
        #region Management

        /// <summary>
        /// Replaces the executor's start condition rather than adding to it. An interval left at
        /// default (TimeSpan.Zero) keeps the current one, which is 10 seconds unless changed, so a
        /// zero interval cannot be set here.
        /// </summary>
        public Builder WithConditionalStart(Func<Task<ActivityDirective>> conditionHandler,
                                            TimeSpan checkInterval = default) {
            this._activityExecutor.ExecutionConditionHandler = conditionHandler;
            this._activityExecutor.ExecutionConditionCheckInterval =
                checkInterval == default ?
                    this._activityExecutor.ExecutionConditionCheckInterval :
                    checkInterval;
            return this;
        }

        /// <summary>
        /// Replaces the executor's health check. A default interval keeps the current one, as in
        /// WithConditionalStart.
        /// </summary>
        public Builder WithHealthCheck(Func<Task<ActivityDirective>> healthCheckHandler,
                                       TimeSpan checkInterval = default) {
            this._activityExecutor.HealthCheckHandler = healthCheckHandler;
            this._activityExecutor.HealthCheckInterval =
                checkInterval == default ?
                    this._activityExecutor.HealthCheckInterval :
                    checkInterval;
            return this;
        }

        public Builder WithResultCheck(Func<Task<bool>> activityResultValidationHandler) {
            this._activityResultValidationHandler = activityResultValidationHandler;
            return this;
        }

        /// <summary>
        /// Replaces the default handler, which answers Retry for every exception. The directive it
        /// returns decides whether a failed activity is retried, aborted, cancelled or rethrown.
        /// </summary>
        public Builder WithExceptionHandling(Func<Exception, Task<ActivityDirective>> exceptionHandler) {
            this._activityExecutor.ExceptionHandler = exceptionHandler;
            return this;
        }

        /// <summary>
        /// The cleanup runs after each attempt that was started, including every retry. The
        /// instance TryActivityAsync ANDs its bool with any per-call cleanup.
        /// </summary>
        public Builder WithCleanup(Func<Task<bool>> cleanupHandler) {
            this._activityExecutor.CleanupHandler = cleanupHandler;
            return this;
        }

        #endregion

        #region Configuration

        /// <summary>
        /// The instance TryActivityAsync uses this token only when a call passes the default token.
        /// </summary>
        public Builder WithCancellation(CancellationToken cancellationToken) {
            this._activityExecutor.CancellationToken = cancellationToken;
            return this;
        }

        /// <summary>
        /// Sets the number of extra attempts after the first, so 3 allows up to 4 attempts.
        /// RetryDelay keeps its current value.
        /// </summary>
        public Builder WithRetry(uint retryCount) {
            this._activityExecutor.RetryCount = retryCount;

            return this;
        }

        /// <summary>
        /// The delay is passed on as whole milliseconds in a uint, so 1500.7 ms becomes 1500.
        /// </summary>
        public Builder WithRetry(uint retryCount, TimeSpan retryDelay) {
            this._activityExecutor.RetryCount = retryCount;
            this._activityExecutor.RetryDelay = retryDelay;
            return this;
        }

        /// <summary>
        /// The limit applies to each attempt as a whole, including time spent polling the start and
        /// health gates, not only the activity call.
        /// </summary>
        public Builder WithTimeout(TimeSpan timeout) {
            this._activityExecutor.ExecutionTimeout = timeout;
            return this;
        }

        public Builder WithLogging(ILogger logger, LogLevel logLevel) {
            this._activityExecutor.Logger = logger;
            this._activityExecutor.LogLevel = logLevel;
            return this;
        }

        #endregion

        #endregion

        /// <summary>
        /// Returns the builder's one executor, not a copy.
        /// </summary>
        public ActivityExecutor Build() => this._activityExecutor;
    }

    #endregion

    #endregion

    #region Public/Internal/Protected/Private
    #region Constructors

    /// <summary>
    /// Private, so instances come only from the builders returned by Create and Try.
    /// </summary>
    private ActivityExecutor() { }

    /// <summary>
    /// Binds the activity to a typed builder, which runs it through ExecuteAsync.
    /// </summary>
    public static Builder<TResult> Try<TResult>(Func<CancellationToken, Task<TResult>> activity) => new(activity);
    /// <summary>
    /// Starts an untyped builder, whose executor is later given activities through the instance
    /// TryActivityAsync.
    /// </summary>
    public static Builder                      Create() => new();

    #endregion

    #region Attributes
    #region State

    /// <summary>
    /// By default this always returns the Proceed directive, so attempts start without waiting.
    /// </summary>
    public Func<Task<ActivityDirective>> ExecutionConditionHandler { get; protected set; } = () =>
                                                                                                 Task.FromResult(
                                                                                                      DefaultActivityConditionCheckResultDirective);

    /// <summary>
    /// The wait between start-condition polls while the check answers Delay or Retry. The instance
    /// TryActivityAsync always takes it from the executor.
    /// </summary>
    public TimeSpan ExecutionConditionCheckInterval { get; protected set; } = TimeSpan.FromSeconds(10);

    /// <summary>
    /// By default this always returns Proceed, so the health gate passes at once.
    /// </summary>
    public Func<Task<ActivityDirective>> HealthCheckHandler { get; protected set; } = () =>
                                                                                          Task.FromResult(
                                                                                               DefaultActivityHealthCheckResultDirective);

    /// <summary>
    /// The wait between health-check polls. Like the condition interval, it always comes from the
    /// executor.
    /// </summary>
    public TimeSpan HealthCheckInterval                     { get; protected set; } = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Creates a new Retry directive with no Comments for each exception, so by default every
    /// activity exception is retried until the retries run out.
    /// </summary>
    public Func<Exception, Task<ActivityDirective>> ExceptionHandler { get; protected set; } = ex =>
                                                                                                   Task.FromResult(new
                                                                                                               ActivityDirective {
                                                                                                                SuggestedFlow =
                                                                                                                    ActivityFlow
                                                                                                                       .Retry,
                                                                                                            });

    /// <summary>
    /// The default cleanup does nothing and reports success.
    /// </summary>
    public Func<Task<bool>> CleanupHandler { get; protected set; } = () => Task.FromResult(true);

    /// <summary>
    /// The default per-attempt limit of 60 seconds covers the gates and the activity together.
    /// </summary>
    public TimeSpan ExecutionTimeout             { get; protected set; } = TimeSpan.FromSeconds(60);
    /// <summary>
    /// Zero by default, so a retry begins right after a failure.
    /// </summary>
    public TimeSpan RetryDelay                   { get; protected set; } = TimeSpan.Zero;
    public LogLevel LogLevel                     { get; protected set; } = LogLevel.Debug;
    /// <summary>
    /// True by default. The instance method ORs it with the per-call flag, so a per-call false
    /// cannot turn exception logging off.
    /// </summary>
    public bool     LogActivityExceptions        { get; protected set; } = true;
    /// <summary>
    /// Zero by default, which means one attempt and no retries.
    /// </summary>
    public uint     RetryCount                   { get; protected set; }
    /// <summary>
    /// Null unless WithLogging sets it. LogActivityEvent skips logging when the logger is null.
    /// </summary>
    public ILogger  Logger                       { get; protected set; }
    /// <summary>
    /// Stays default(CancellationToken), which is never cancelled, unless a builder sets it.
    /// </summary>
    public CancellationToken CancellationToken   { get; protected set; }

    #endregion
    #region Functionality
    #region Conditional

    /// <summary>
    /// Merges per-call arguments with the executor's configuration and delegates to the static
    /// overload. Per-call condition and health handlers are combined with the executor's, a
    /// per-call exception handler replaces the executor's, and cleanups are combined. Timeout,
    /// retry count, retry delay, logger and token fall back to the executor when left at default.
    /// The check intervals always come from the executor. activityName is filled by
    /// CallerMemberName when omitted.
    /// </summary>
    public async Task<TResult> TryActivityAsync<TResult>
        (Func<CancellationToken, Task<TResult>>  activityHandler,
         [CallerMemberName] string?              activityName                 = null,
         Func<Task<ActivityDirective>>?          executionConditionHandler    = null,
         Func<Task<ActivityDirective>>?          healthCheckHandler           = null,
         Func<Exception, Task<ActivityDirective>>? exceptionHandler           = null,
         Func<TResult, Task<bool>>?              resultValidationHandler      = null,
         Func<Task<bool>>?                       cleanupHandler               = null,
         TimeSpan                                executionTimeout             = default,
         uint                                    retryCount                   = 0,
         uint                                    retryDelayInMilliseconds     = 0,
         ILogger?                                logger                       = null,
         LogLevel                                logLevel                     = LogLevel.Debug,
         bool                                    logActivityExceptions        = false,
         CancellationToken                       ct                           = default) {
        // Both handlers are awaited on every check, the executor's first. The executor's answer
        // wins whenever it is not Proceed. If the executor says Delay and the per-call check says
        // Proceed, the gate keeps polling. If the executor says Proceed and the per-call check
        // says Abort, the attempt ends with Abort.
        Func<Task<ActivityDirective>> preConditionCheckCombinedHandler = executionConditionHandler == null ?
                                                                      ExecutionConditionHandler :
                                                                      async () => {
                                                                          var
                                                                              primaryExecutionConditionCheckResult =
                                                                                  await ExecutionConditionHandler
                                                                                     .Invoke();
                                                                          var
                                                                              secondaryExecutionConditionCheckResult =
                                                                                  await executionConditionHandler
                                                                                     .Invoke();
                                                                          return primaryExecutionConditionCheckResult.SuggestedFlow !=
                                                                                 ActivityFlow.Proceed ?
                                                                              primaryExecutionConditionCheckResult
                                                                              : secondaryExecutionConditionCheckResult;
                                                                      };
        // This combined handler follows the same order and precedence as the condition check. It
        // is checked once the start condition allows the activity to run.
        Func<Task<ActivityDirective>> preActivityExecutionHealthCheckCombinedHandler = healthCheckHandler == null ?
                                                                                       HealthCheckHandler :
                                                                                       async () => {
                                                                                           var
                                                                                               primaryHealthCheckResult
                                                                                               =
                                                                                               await HealthCheckHandler
                                                                                                  .Invoke();
                                                                                           var
                                                                                               secondaryHealthCheckResult
                                                                                               =
                                                                                               await healthCheckHandler
                                                                                                  .Invoke();
                                                                                           return
                                                                                               primaryHealthCheckResult.SuggestedFlow !=
                                                                                               ActivityFlow.Proceed ?
                                                                                                   primaryHealthCheckResult
                                                                                                                                                   :
                                                                                                   secondaryHealthCheckResult;
                                                                                       };
        // There is no combining here: a per-call handler fully replaces the executor's
        // ExceptionHandler.
        Func<Exception, Task<ActivityDirective>> exceptionHandlingCombinedHandler =
            exceptionHandler == null ? ExceptionHandler : async exception => 
                                                              await exceptionHandler(exception);
        // Here the per-call cleanup runs first and the executor's second, the reverse of the
        // condition and health order. The non-short-circuit & runs both even if the first reports
        // false. The result is true only when both are true, so true & false gives false.
        Func<Task<bool>> cleanupCombinedHandler = cleanupHandler == null ? CleanupHandler : async () => {
                                                                                                var
                                                                                                    primaryCleanupResult
                                                                                                    =
                                                                                                    await cleanupHandler
                                                                                                       .Invoke();
                                                                                                var
                                                                                                    secondaryCleanupResult
                                                                                                    =
                                                                                                    await CleanupHandler
                                                                                                       .Invoke();
                                                                                                return
                                                                                                    primaryCleanupResult &
                                                                                                    secondaryCleanupResult;
                                                                                            };
        // A zero retryCount is treated as "not given". If the executor's RetryCount is 3, a call
        // passing 0 still gets 3 retries. RetryDelay.TotalMilliseconds is cast to uint, which
        // drops fractional milliseconds. A null result check becomes one that always accepts.
        return await TryActivityAsync(activityName!,
                                           activityHandler,
                                           executionTimeout == default ? this.ExecutionTimeout : executionTimeout,
                                           preConditionCheckCombinedHandler,
                                           this.ExecutionConditionCheckInterval,
                                           preActivityExecutionHealthCheckCombinedHandler,
                                           this.HealthCheckInterval,
                                           exceptionHandlingCombinedHandler,
                                           resultValidationHandler ?? (_ => Task.FromResult(true)),
                                           cleanupCombinedHandler,
                                           retryCount == default ? this.RetryCount : retryCount,
                                           retryDelayInMilliseconds == default ?
                                               (uint) this.RetryDelay.TotalMilliseconds :
                                               retryDelayInMilliseconds,
                                           logger ?? this.Logger,
                                           logLevel,
                                           logActivityExceptions || this.LogActivityExceptions,
                                           ct == default ? this.CancellationToken : ct);
    }

    #region Execution Management

    /// <summary>
    /// Makes a first attempt, repeats it while the failure directive is Retry and both the retry
    /// budget and the token allow, then logs the outcome. A failure then becomes an exception or
    /// the default result. Each attempt calls the handlers directly, and retries reuse the same
    /// handler instances.
    /// </summary>
    public static async Task<TResult> TryActivityAsync<TResult>(string                              activityName,
                                                                 Func<CancellationToken, Task<TResult>> activityHandler,
                                                                 TimeSpan                               executionTimeout,
                                                                 Func<Task<ActivityDirective>>
                                                                     executionConditionHandler,
                                                                 TimeSpan executionConditionCheckInterval,
                                                                 Func<Task<ActivityDirective>> healthCheckHandler,
                                                                 TimeSpan healthCheckInterval,
                                                                 Func<Exception, Task<ActivityDirective>>
                                                                     exceptionHandler,
                                                                 Func<TResult, Task<bool>>  resultValidationHandler,
                                                                 Func<Task<bool>>           cleanupHandler,
                                                                 uint retryCount                   = 0,
                                                                 uint retryDelayInMilliseconds     = 0,
                                                                 ILogger? logger                   = null,
                                                                 LogLevel logLevel                 = LogLevel.Debug,
                                                                 bool     logActivityExceptions    = false,
                                                                 CancellationToken ct              = default) {
        // Counts retries started. It is raised only inside the loop condition, after the failure
        // and Retry tests pass, so it goes past retryCount only when a Retry failure finds no
        // budget left.
        var retryNumber = 0;
        var execResult =
            await TryActivityAsync();
        // With retryCount 2, three failed Retry attempts raise retryNumber to 1, 2 and then 3. At
        // 3 the test 3 <= 2 fails and the loop stops. The cancellation test comes last, so a
        // cancelled token ends the loop after retryNumber has already been raised.
        while (execResult.Success == false &&
               execResult.Directive?.SuggestedFlow == ActivityFlow.Retry &&
               ++retryNumber <= retryCount &&
               ct.IsCancellationRequested == false) {
            // Task.Delay with ct throws TaskCanceledException if the caller's token is cancelled
            // during the wait. That exception leaves this method directly, without the failure
            // logging below.
            var retryDelay = TimeSpan.FromMilliseconds(retryDelayInMilliseconds);
            LogActivityEvent(logger,
                             LogLevel.Warning,
                             logLevel,
                             $"'{activityName}' failed and will be retried in {retryDelay}. Case: {execResult.Directive.Comments}");
            await Task.Delay(retryDelay,
                             ct);
            LogActivityEvent(logger,
                             LogLevel.Warning,
                             logLevel,
                             $"'{activityName}' is being retried. Number of retries: {retryNumber}/{retryCount}");
            // Each retry is a full new attempt, with a new token source and timer, both gates
            // checked again, and cleanup run again.
            execResult =
                await TryActivityAsync();
        }

        // Success is logged at Information, so it is hidden when the requested level is Warning or
        // higher.
        if (execResult.Success)
            LogActivityEvent(logger,
                             LogLevel.Information,
                             logLevel,
                             $"'{activityName}' is succeeded.");
        else {
            // Directive is null when TryAtomicAsync caught an exception and returned a default
            // tuple. That happens when a condition handler inside the polling part, a health
            // handler or the exception handler throws. Setting Abort here lets the code below read
            // the flow safely.
            execResult.Directive ??= new ActivityDirective {
                                                               SuggestedFlow = ActivityFlow.Abort,
                                                               Comments      = "Activity failed without a directive.",
                                                           };
            // Only a Retry failure that used up its budget reaches retryNumber > retryCount. With
            // retryCount 0, one failed Retry attempt sets retryNumber to 1, and 1 > 0 selects the
            // max-retry Abort directive.
            if (execResult.Directive.SuggestedFlow == ActivityFlow.Retry &&
                retryNumber > retryCount) // Maximum number of retries has been reached
                execResult.Directive = DefaultMaximumRetryCountReachedDirective;

            // Maps the flow to a word for the log message, and throws for a value that is not a
            // declared member.
            var suggestion = execResult.Directive.SuggestedFlow switch {
                ActivityFlow.Proceed => "proceeded",
                ActivityFlow.Delay => "delayed",
                ActivityFlow.Retry => "retried",
                ActivityFlow.Abort => "aborted",
                ActivityFlow.Cancel => "canceled",
                ActivityFlow.Restart => "restarted",
                ActivityFlow.Throw =>
                    "treated as known failure that is handled at an upper level",
                _ => throw new ArgumentOutOfRangeException(),
            };
            // Every failure is logged at Warning, with the directive's Comments added when they
            // are not blank.
            LogActivityEvent(logger,
                             LogLevel.Warning,
                             logLevel,
                             string.IsNullOrWhiteSpace(execResult.Directive.Comments) ?
                                 $"'{activityName}' is failed and suggested to be {suggestion}." :
                                 $"'{activityName}' is failed and suggested to be {suggestion}. Case: {execResult.Directive.Comments}");

            // Cancellation is checked before Throw, so a cancelled caller token gives
            // OperationCanceledException even when the directive says Throw.
            if (execResult.Directive.SuggestedFlow == ActivityFlow.Cancel ||
                ct.IsCancellationRequested)
                throw new OperationCanceledException(ct);

            // Only the activity's catch path stores an exception together with a directive chosen
            // by the exception handler. A Throw coming from a gate has no exception, so it falls
            // through to the return below.
            if (execResult.Directive.SuggestedFlow == ActivityFlow.Throw &&
                execResult.ExecutionException != null)
                throw execResult.ExecutionException;
        }

        // On success this is the activity's value. On any failure that did not throw, it is
        // default(TResult), because every failed tuple carries default as its result.
        return execResult.ActivityResult;

        // Makes one attempt. It races the gated activity against a timer, takes the first task to
        // finish, cancels the other through the attempt's token, runs cleanup, and briefly waits
        // for a task that is still running.
        async Task<(TResult ActivityResult,
                    bool Success,
                    Exception? ExecutionException,
                    ActivityDirective Directive)>
            TryActivityAsync() {
            // A fresh source for each attempt, cancelled once the race is decided. Linking it with
            // ct means either the race end or the caller can cancel the work.
            using var tokenSource        = new CancellationTokenSource();
            using var linkedTokenSource = CancellationTokenSource.CreateLinkedTokenSource(tokenSource.Token,
                                                                                          ct);
            var linkedCancellationToken  = linkedTokenSource.Token;

            // If the caller's token is already cancelled, no tasks start and the cleanup handler
            // is not run for this attempt.
            if (linkedCancellationToken.IsCancellationRequested)
                return (default!, false, new OperationCanceledException(),
                           DefaultActivityCancelDirective);
            // The timer starts together with the activity task, so the timeout also counts time
            // spent waiting in the gates. If the linked token is cancelled before the delegate
            // starts, Task.Run ends this task as Canceled.
            using var timeoutTask = Task.Run<(TResult ActivityResult, bool Success, Exception? ExecutionException,
                                                 ActivityDirective Directive)>(async () => {
                                                  // Indefinite wait (blocking) for timeout ...
                                                  try {
                                                      // When the activity wins, this delay is cancelled
                                                      // through the linked token. The resulting exception
                                                      // is swallowed below.
                                                      await Task.Delay(executionTimeout,
                                                                       linkedCancellationToken);
                                                  }
                                                  catch (Exception ex) {
                                                      // ignored ...
                                                  }

                                                  // Logs only when the full timeout elapsed, not when
                                                  // the delay was cut short by the race end or by the
                                                  // caller.
                                                  if (linkedCancellationToken.IsCancellationRequested == false)
                                                      LogActivityEvent(logger,
                                                                       LogLevel.Warning,
                                                                       logLevel,
                                                                       $"'{activityName}' is timed-out: {executionTimeout}.");

                                                  // This tuple is returned even after a cancelled
                                                  // delay. If the caller cancels, the timer can finish
                                                  // first and give Retry. The retry loop then stops on
                                                  // the token test, and the cancellation check turns
                                                  // the result into OperationCanceledException.
                                                  return (default!, false, new TimeoutException(),
                                                             DefaultActivityTimeoutDirective);
                                              },
                                              linkedCancellationToken);
            // The first start-condition call sits outside TryAtomicAsync. If it throws, this task
            // faults, and if it is the winner, the catch around awaiting the winner turns the
            // fault into Abort.
            using var activityTask = Task.Run<(TResult ActivityResult, bool Success, Exception? ExecutionException,
                                                  ActivityDirective Directive)>(async () => {
                                                  var executionConditionCheckResult =
                                                      await executionConditionHandler();
                                                  // TryAtomicAsync turns other exceptions from the
                                                  // gates or the exception handler into a default
                                                  // tuple with a null Directive, which later becomes
                                                  // Abort. A TaskCanceledException from the polling
                                                  // delays passes through and ends this task.
                                                  return
                                                      await TryAtomicAsync<(TResult ActivityResult, bool Success,
                                                          Exception? ExecutionException,
                                                          ActivityDirective Directive)>(async () => {
                                                                               // Indefinite wait (blocking) for precondition check ...
                                                                               while (linkedCancellationToken
                                                                                     .IsCancellationRequested ==
                                                                                   false &&
                                                                                   (executionConditionCheckResult
                                                                                       .SuggestedFlow ==
                                                                                       ActivityFlow.Delay ||
                                                                                       executionConditionCheckResult
                                                                                           .SuggestedFlow ==
                                                                                       ActivityFlow.Retry)) {
                                                                                   // The delay uses the linked token, so a decided race
                                                                                   // or a cancelled caller interrupts the wait with
                                                                                   // TaskCanceledException.
                                                                                   await Task.Delay(executionConditionCheckInterval,
                                                                                                    linkedCancellationToken);
                                                                                   executionConditionCheckResult =
                                                                                       await
                                                                                           executionConditionHandler();
                                                                                   // Each re-check is logged at Information. The first
                                                                                   // check, made before the loop, is not logged.
                                                                                   LogActivityEvent(logger,
                                                                                                    LogLevel.Information,
                                                                                                    logLevel,
                                                                                                    $"'{activityName}' precondition check result: {executionConditionCheckResult.SuggestedFlow}:{executionConditionCheckResult.Comments}.");
                                                                               }

                                                                               // Any flow other than Proceed after polling ends the
                                                                               // attempt without running the activity: Abort,
                                                                               // Cancel, Restart or Throw, or a Delay or Retry left
                                                                               // over when the token was cancelled. The exception
                                                                               // is null, so a Throw here is never rethrown, while
                                                                               // a Retry is retried by the loop.
                                                                               if (executionConditionCheckResult
                                                                                      .SuggestedFlow !=
                                                                                   ActivityFlow.Proceed)
                                                                                   return (default!, false, default,
                                                                                              executionConditionCheckResult);

                                                                               // The health gate runs only after the start
                                                                               // condition reaches Proceed. It polls in the same
                                                                               // way but does not log its re-checks.
                                                                               var healthCheckResult = await healthCheckHandler();
                                                                               while (linkedCancellationToken.IsCancellationRequested == false &&
                                                                                      (healthCheckResult.SuggestedFlow == ActivityFlow.Delay ||
                                                                                       healthCheckResult.SuggestedFlow == ActivityFlow.Retry)) {
                                                                                   await Task.Delay(healthCheckInterval,
                                                                                                    linkedCancellationToken);
                                                                                   healthCheckResult = await healthCheckHandler();
                                                                               }

                                                                               if (healthCheckResult.SuggestedFlow != ActivityFlow.Proceed)
                                                                                   return (default!, false, default,
                                                                                              healthCheckResult);

                                                                               LogActivityEvent(logger,
                                                                                                LogLevel.Information,
                                                                                                logLevel,
                                                                                                $"'{activityName}' is started.");
                                                                               // The try covers both the activity and the result
                                                                               // check, so an exception from either goes to the
                                                                               // exception handler.
                                                                               try {
                                                                                   // The activity receives the linked token, which is
                                                                                   // cancelled when the race ends (for example after a
                                                                                   // timeout) or when the caller cancels. It must
                                                                                   // observe the token to stop early.
                                                                                   var activityResult =
                                                                                       await
                                                                                           activityHandler(linkedCancellationToken);

                                                                                   // A rejected result ends the attempt with Abort. It
                                                                                   // is not retried, and the value is discarded.
                                                                                   if (await resultValidationHandler(activityResult) == false)
                                                                                       return (default!, false, default,
                                                                                                  new ActivityDirective {
                                                                                                      SuggestedFlow = ActivityFlow.Abort,
                                                                                                      Comments      = "Activity result is not valid.",
                                                                                                  });

                                                                                   return (activityResult, true,
                                                                                              default,
                                                                                              DefaultSuccessfulActivityResultDirective);
                                                                               }
                                                                               catch (Exception exception) {
                                                                                   // TaskCanceledException derives from
                                                                                   // OperationCanceledException, so both are caught
                                                                                   // here. While the caller's token is not cancelled,
                                                                                   // such an exception gets the Retry directive and the
                                                                                   // exception handler is skipped. Once the caller has
                                                                                   // cancelled, the handler decides, but the static
                                                                                   // method still throws OperationCanceledException
                                                                                   // after logging.
                                                                                   var handlerExceptionRecoveryActions
                                                                                       =
                                                                                       exception is
                                                                                               OperationCanceledException &&
                                                                                           ct.IsCancellationRequested ==
                                                                                           false ?
                                                                                           DefaultActivityNotCompletedDirective :
                                                                                           await
                                                                                               exceptionHandler(exception);
                                                                                   // Logged with message level Error, so it shows
                                                                                   // unless the requested level is Critical or None.
                                                                                   if (logActivityExceptions)
                                                                                       LogActivityException(exception,
                                                                                                            logger,
                                                                                                            LogLevel.Error,
                                                                                                            logLevel,
                                                                                                            $"{activityName} encountered an exception!");
                                                                                   // Keeps the exception, so that a Throw directive
                                                                                   // from the handler can rethrow it to the caller.
                                                                                   return (default!, false,
                                                                                              exception,
                                                                                              handlerExceptionRecoveryActions);
                                                                               }
                                                                           },
                                                                           activityName,
                                                                           "main",
                                                                           logger);
                                              },
                                              linkedCancellationToken);

            // WhenAny completes with the first task to finish, whether it succeeded, faulted or
            // was cancelled. The outcome is read by awaiting it.
            var
                winner =
                await Task.WhenAny(activityTask,
                                   timeoutTask);

            // Declared with a nullable result type so that the catch below can reset the value.
            var activityExecutionResult = default
                ((TResult? ActivityResult, bool Success, Exception? ExecutionException, ActivityDirective Directive)
                );
            try {
                // Awaiting rethrows the winner's fault or cancellation. The catch turns that into
                // Abort and puts the exception text in Comments. ExecutionException stays null, so
                // the Throw path cannot apply.
                activityExecutionResult
                    = await winner; // Get the result of the successful task or rethrow the exception
            }
            catch (Exception e) { // if task.Await throws exception
                activityExecutionResult.ActivityResult = default;
                activityExecutionResult.Success        = false;
                activityExecutionResult.Directive = new ActivityDirective {
                                                                              SuggestedFlow = ActivityFlow.Abort,
                                                                              Comments =
                                                                                  $"unrecoverable unhandled exception: {e}!",
                                                                          };
            }

            // Cancels the linked token. If the activity won, this stops the timer. If the timer
            // won, the activity is only signalled through its token and keeps running unless it
            // observes it.
            tokenSource.Cancel();

            // Cleanup
            try {
                // Faults from either task are already reflected in the result above, so they are
                // swallowed here and the finally block runs cleanup. An activity still running
                // after the timeout is not awaited; the polls below warn of it.
                await Task.WhenAll(activityTask.IsCompleted ? activityTask : Task.CompletedTask,
                                   timeoutTask);
            }
            catch (Exception ex) {
                // ignored ...
            }
            finally {
                // Cleanup sits in finally, so it follows every attempt that got past the early
                // cancellation return. Its bool is not checked here, and an exception it throws
                // leaves the whole call.
                tokenSource.Dispose();
                await cleanupHandler();
            }

            // A status below RanToCompletion means the task has not finished; Canceled and Faulted
            // count as finished. Each unfinished task gets up to 10 waits of 5 ms, about 50 ms,
            // before a warning. These waits take the caller's token, so once it is cancelled they
            // throw TaskCanceledException.
            if (activityTask.Status < TaskStatus.RanToCompletion ||
                timeoutTask.Status < TaskStatus.RanToCompletion) {
                for (int i = 1; i <= 10 && activityTask.Status < TaskStatus.RanToCompletion; i++)
                    await Task.Delay(5, ct);

                // An activity still running here is abandoned, not awaited, and may keep running
                // after the attempt ends.
                if (activityTask.Status < TaskStatus.RanToCompletion)
                    LogActivityEvent(logger,
                                     LogLevel.Warning,
                                     logLevel,
                                     $"'{activityName}' is blocking the execution, check its implementation!");

                for (int i = 1; i <= 10 && timeoutTask.Status < TaskStatus.RanToCompletion; i++)
                    await Task.Delay(5, ct);

                if (timeoutTask.Status < TaskStatus.RanToCompletion)
                    LogActivityEvent(logger,
                                     LogLevel.Warning,
                                     logLevel,
                                     $"'{activityName}'s timeout task is blocking the execution, check its implementation!");
            }

            // Handed back to the retry loop, which reads Success and Directive to choose the next
            // step.
            return activityExecutionResult;
        }
    }

    /// <summary>
    /// Runs the handler and returns its result. Any exception except TaskCanceledException is
    /// logged and replaced with default. For the attempt tuple, default means Success false and a
    /// null Directive. Other OperationCanceledException types are caught and logged too. The second
    /// descriptor names the step in the message; here it is "main".
    /// </summary>
    private static async Task<TOut?> TryAtomicAsync<TOut>(Func<Task<TOut?>> handler, string activityDescriptor,
                                                          string            atomicActivityDescriptor,
                                                          ILogger?          logger) {
        try {
            return await handler();
        }
        catch (Exception e) when (!(e is TaskCanceledException)) // Let TaskCanceledException propagate
        {
            // The message level and the requested level are both Error, so the level test always
            // passes.
            LogActivityException(e,
                                 logger,
                                 LogLevel.Error,
                                 LogLevel.Error,
                                 $"'{activityDescriptor}' failed while performing {atomicActivityDescriptor} operation: '{e.Message}'");
            return default;
        }
    }

    /// <summary>
    /// Logs only when the message level is at or above the requested level and a logger exists.
    /// With Warning requested, an Information "started" message is skipped and a Warning retry
    /// message is written. With None requested, nothing is logged.
    /// </summary>
    private static void LogActivityEvent(ILogger? logger, LogLevel messageLogLevel,
                                         LogLevel             requestedLogLevel, string message) {
        if (messageLogLevel >= requestedLogLevel &&
            logger       != null)
            logger.Log(messageLogLevel,
                       message);
    }

    /// <summary>
    /// Tests only the level. The message level is not passed on: exception.Log receives just the
    /// message and the logger, and a null logger is left to that extension.
    /// </summary>
    private static void LogActivityException(Exception? exception, ILogger? logger,
                                             LogLevel messageLogLevel,
                                             LogLevel requestedLogLevel, string message) {
        if (messageLogLevel >= requestedLogLevel) exception.Log(message,
                                                                logger);
    }

    #endregion

    #endregion
    #endregion
    #endregion

    /// <summary>
    /// Binds one activity to its own executor. The With methods configure the executor as the
    /// untyped builder does. The name and the typed result check stay on the builder and are
    /// applied only by ExecuteAsync.
    /// </summary>
    public class Builder<TActivityResult>
    {
        private readonly ActivityExecutor _activityExecutor = new();

        private readonly Func<CancellationToken, Task<TActivityResult>> _activityHandler;
        /// <summary>
        /// "Anonymous" also serves as the marker that no name was set, which ExecuteAsync tests
        /// for.
        /// </summary>
        private string _activityName = "Anonymous";

        private Func<TActivityResult, Task<bool>>? _activityResultValidationHandler;

        /// <summary>
        /// The handler is kept and invoked afresh on each ExecuteAsync call, all through the same
        /// executor.
        /// </summary>
        public Builder(Func<CancellationToken, Task<TActivityResult>> activityHandler) {
            this._activityHandler = activityHandler;
        }

        #region Functionality
        #region Configuration

        /// <summary>
        /// The name appears in every log message. Setting "Anonymous" is the same as never calling
        /// this, so the caller's member name is used instead.
        /// </summary>
        public Builder<TActivityResult> WitName(string activityName) {
            this._activityName = activityName;
            return this;
        }

        #endregion

        #region Management

        /// <summary>
        /// Replaces the executor's condition. ExecuteAsync passes no per-call condition, so this
        /// handler is checked alone.
        /// </summary>
        public Builder<TActivityResult> WithConditionalStart(Func<Task<ActivityDirective>> conditionHandler,
                                                             TimeSpan checkInterval = default) {
            this._activityExecutor.ExecutionConditionHandler = conditionHandler;
            this._activityExecutor.ExecutionConditionCheckInterval =
                checkInterval == default ?
                    this._activityExecutor.ExecutionConditionCheckInterval :
                    checkInterval;
            return this;
        }

        /// <summary>
        /// Replaces the executor's health check, which then runs alone, since ExecuteAsync passes
        /// no per-call health check.
        /// </summary>
        public Builder<TActivityResult> WithHealthCheck(Func<Task<ActivityDirective>> healthCheckHandler,
                                                        TimeSpan checkInterval = default) {
            this._activityExecutor.HealthCheckHandler = healthCheckHandler;
            this._activityExecutor.HealthCheckInterval =
                checkInterval == default ?
                    this._activityExecutor.HealthCheckInterval :
                    checkInterval;
            return this;
        }

        /// <summary>
        /// Replaces the executor's exception handler. ExecuteAsync passes none of its own, so this
        /// one decides every exception's directive.
        /// </summary>
        public Builder<TActivityResult> WithExceptionHandling(
            Func<Exception, Task<ActivityDirective>> exceptionHandler) {
            this._activityExecutor.ExceptionHandler = exceptionHandler;
            return this;
        }

        /// <summary>
        /// A false result ends the attempt with Abort, which is not retried, and ExecuteAsync
        /// returns the default value.
        /// </summary>
        public Builder<TActivityResult>
            WithResultCheck(Func<TActivityResult, Task<bool>> activityResultValidationHandler) {
            this._activityResultValidationHandler = activityResultValidationHandler;
            return this;
        }

        /// <summary>
        /// The executor's cleanup runs alone after each attempt, since ExecuteAsync passes no
        /// per-call cleanup.
        /// </summary>
        public Builder<TActivityResult> WithCleanup(Func<Task<bool>> cleanupHandler) {
            this._activityExecutor.CleanupHandler = cleanupHandler;
            return this;
        }

        #endregion

        #region Configuration

        /// <summary>
        /// Becomes the token for every attempt, because ExecuteAsync passes none of its own.
        /// </summary>
        public Builder<TActivityResult> WithCancellation(CancellationToken cancellationToken) {
            this._activityExecutor.CancellationToken = cancellationToken;
            return this;
        }

        /// <summary>
        /// Sets the extra attempts after the first. The retry delay keeps its current value, zero
        /// unless set.
        /// </summary>
        public Builder<TActivityResult> WithRetry(uint retryCount) {
            this._activityExecutor.RetryCount = retryCount;

            return this;
        }

        /// <summary>
        /// The delay is passed to the static method as whole milliseconds.
        /// </summary>
        public Builder<TActivityResult> WithRetry(uint retryCount, TimeSpan retryDelay) {
            this._activityExecutor.RetryCount = retryCount;
            this._activityExecutor.RetryDelay = retryDelay;
            return this;
        }

        /// <summary>
        /// Limits each attempt, including the time spent polling the gates.
        /// </summary>
        public Builder<TActivityResult> WithTimeout(TimeSpan timeout) {
            this._activityExecutor.ExecutionTimeout = timeout;
            return this;
        }

        /// <summary>
        /// Stores the logger and level on the executor.
        /// </summary>
        public Builder<TActivityResult> WithLogging(ILogger logger, LogLevel logLevel) {
            this._activityExecutor.Logger = logger;
            this._activityExecutor.LogLevel = logLevel;
            return this;
        }

        #endregion

        /// <summary>
        /// Returns the executor without the bound activity, name or typed result check.
        /// </summary>
        public ActivityExecutor Build() => this._activityExecutor;
        #region Execution

        /// <summary>
        /// Only the handler, the name and the result check are passed, so every other setting comes
        /// from the executor. Without WitName, a call from a method named RunAsync uses "RunAsync"
        /// as the name. After WitName("Files"), the name is "Files".
        /// </summary>
        public async Task<TActivityResult> ExecuteAsync([CallerMemberName] string? activityName = null)
            => await this._activityExecutor.TryActivityAsync(this._activityHandler,
                                                             this._activityName == "Anonymous" ?
                                                                 activityName ?? this._activityName :
                                                                 this._activityName,
                                                             null,
                                                             null,
                                                             null,
                                                             this._activityResultValidationHandler);

        #endregion

        #endregion
    }
    #endregion
}
