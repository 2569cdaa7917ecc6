/*
 * Serializes remote API calls per subject. ExecuteCloudActivityAsync records each running call in
 * SyncContext under the subject's Id. When a second call for the same Id arrives, the subclass's
 * PrioritizeConcurrentActivities decides whether to cancel, wait for, overlap or reject the
 * running one. The handler gets a token linked to both the caller's token and the call's own
 * source, so a later replacing call can cancel it. The non-generic base holds the shared
 * IApiClient and maps upload exceptions to a retry-or-proceed directive.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Tools;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model;
using System;
using System.Linq.Expressions;
using System.Threading;
using Autofac;
using Sytetor.Backup.Desktop.Communication.Component.ApiClient;
using Sytetor.Backup.Desktop.Interoperability.Base.Audit;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model.CommunicationModule;

namespace Sytetor.Backup.Desktop.Communication.ApiClients
{
    public abstract class ApiClientBase<TExecutionContext, TSubject, TActivity>(
        ILifetimeScope lifetimeScope,
        IApiClient apiClient,
        Expression<Func<CommunicationServiceConfiguration, string>> configure)
        : ApiClientBase(lifetimeScope, apiClient, configure)
        where TExecutionContext : IRemoteApiExecutionContext<TSubject, TActivity>, new()
        where TSubject : IIdentifiableByNumber
    {
        /// <summary>
        /// Holds at most one context per subject Id, the last one registered; entries are added
        /// just before the handler runs and removed in the finally block.
        /// </summary>
        protected ConcurrentDictionary<long, TExecutionContext> SyncContext { get; private set; } = new ConcurrentDictionary<long, TExecutionContext>();


        protected async Task<TResult?> ExecuteCloudActivityAsync<TResult>(TSubject subject,
                                                                            TActivity activity,
                                                                            Func<CancellationToken, Task<TResult>> activityHandler,
                                                                            CancellationToken cancellationToken = default)
        {
            if (SyncContext.TryGetValue(subject.Id, out var existingActivity))
            {
                // The subclass decides from the running context and the requested activity, and
                // its answer selects one of the branches below.
                var result = PrioritizeConcurrentActivities(existingActivity, activity);
                Logger.LogDebug("A concurrent API call conflict was detected for the same item: {Subject}" +
                                "\nCurrent Operation: {ExistingActivityActivity}" +
                                "\nRequested operation: {Activity} " +
                                "\nConflict resolution to apply: {ApiCallConcurrencyPrioritizationResult}",
                    existingActivity.Subject, existingActivity.Activity, activity, result);
                switch (result)
                {
                    case ApiCallPrioritizationResult.AllowAndReplaceCurrent:
                        // Cancels the running call's handler through its linked token; this call
                        // then overwrites the entry further down.
                        existingActivity.Cancellation.Cancel();
                        break;

                    case ApiCallPrioritizationResult.WaitForCurrent:
                    case ApiCallPrioritizationResult.WaitForCurrentAndEasingPeriod:
                        // Polls every 100 ms until the entry is gone or belongs to a different
                        // call, detected by a changed StartedAt; cancelling the caller's token
                        // ends the wait by throwing from Task.Delay.
                        while (SyncContext.TryGetValue(subject.Id, out var activityFound) &&
                               activityFound.StartedAt == existingActivity.StartedAt)
                            await Task.Delay(100, cancellationToken);
                        if (result == ApiCallPrioritizationResult.WaitForCurrentAndEasingPeriod)
                            await Task.Delay(5 * 1000, cancellationToken);
                        break;

                    // Waits a fixed 5 seconds without checking whether the running call has
                    // finished, then proceeds.
                    case ApiCallPrioritizationResult.WaitForMinimumFrequency:
                        await Task.Delay(5 * 1000, cancellationToken);
                        break;

                    case ApiCallPrioritizationResult.Disallow:
                        throw new InvalidOperationException();

                    case ApiCallPrioritizationResult.AllowAndMaskCurrent:
                        break;
                    // Runs outside SyncContext with only the caller's token, so this call is
                    // neither visible to later calls nor cancellable by them.
                    case ApiCallPrioritizationResult.AllowAndLeaveCurrent:
                        return await activityHandler(cancellationToken);

                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }

            // Skips the handler when the caller has already cancelled, returning default instead
            // of throwing.
            if (cancellationToken.IsCancellationRequested)
                return default;

            // StartedAt marks this registration; other waiters compare against it to tell when the
            // entry has been replaced.
            var newActivity = new TExecutionContext()
            {
                Subject = subject,
                Activity = activity,
                StartedAt = DateTime.Now,
                Cancellation = new CancellationTokenSource()
            };
            try
            {
                // Overwrites any existing entry, so after AllowAndMaskCurrent or
                // AllowAndReplaceCurrent the older call no longer owns its key.
                SyncContext.AddOrUpdate(subject.Id, newActivity, (id, current) => newActivity);
                return await activityHandler(CancellationTokenSource.CreateLinkedTokenSource(newActivity.Cancellation.Token, cancellationToken).Token);
            }
            finally
            {
                // Removes only this call's own entry, leaving a newer call's entry in place, and
                // disposes this call's own source.
                if (SyncContext.TryRemove(new KeyValuePair<long, TExecutionContext>(subject.Id, newActivity)))
                    newActivity.Cancellation?.Dispose();
                else
                {
                    // Reached when another call has since replaced the entry; only this context's
                    // end time is recorded.
                    newActivity.EndedAt = DateTime.Now;
                    newActivity.Cancellation?.Dispose();
                }
            }
        }


        /// <summary>
        /// Implementations get the current context and the new activity for the same subject and
        /// return the conflict policy; Disallow makes the call throw InvalidOperationException.
        /// </summary>
        protected abstract ApiCallPrioritizationResult PrioritizeConcurrentActivities(TExecutionContext current, TActivity requested);
    }

    public abstract class ApiClientBase(ILifetimeScope lifetimeScope,
        IApiClient apiClient,
        Expression<Func<CommunicationServiceConfiguration, string>> configure)
        : ComponentBase<ICommunicationContext>(lifetimeScope), IServiceClient
    {
        protected IApiClient ApiClient { get; private set; } = apiClient;


        protected readonly CancellationTokenSource _cancellationTokenSource = new ();
        protected readonly Dictionary<string, object> _emptyQueryParametersCollection = new ();


        /// <summary>
        /// The message is matched case-insensitively: 'Item Lock Exception: file busy' yields
        /// Retry, and any other message yields Proceed. Both results complete synchronously.
        /// </summary>
        protected Task<ActivityDirective> HandleUploadExceptionAsync(Exception exception)
        {
            return exception.Message.ToLowerInvariant().Contains("item lock exception")
                ? Task.FromResult(new ActivityDirective {SuggestedFlow = ActivityFlow.Retry, Comments = "Retry should be performed for Item Locked exceptions."})
                : Task.FromResult(new ActivityDirective
                    { SuggestedFlow = ActivityFlow.Proceed, Comments = "Default flow should be performed for unrecognized exceptions." });

        }
    }
}
