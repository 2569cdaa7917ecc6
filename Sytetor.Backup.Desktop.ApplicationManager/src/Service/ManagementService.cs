/*
 * Keeps a registry of management task handlers and routes management task requests to them.
 * Requests come either from events on the management task request topic or from direct service
 * calls. Each request is checked against the tasks the handlers already have running, then given
 * to the first handler that accepts it. When a handler finishes, a result event is published on
 * the application topic. A separate call merges tasks saved in the workspace data file into a
 * caller's task list, asking the cloud API for each added task's status.
 */
using Autofac;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Audit;
using Sytetor.Backup.Desktop.Interoperability.Base.Context;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.ExceptionHandling;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Message;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model.Event;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Component.Management;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Interaction;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Interaction.TopicKeyStore;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.RemoteManagement;
using Sytetor.Backup.Desktop.Interoperability.EventDispatcher;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using Sytetor.Backup.Desktop.Interoperability.Utility;
using System.Collections.Concurrent;

namespace Sytetor.Backup.Desktop.ApplicationManager.Service;

/// <summary>
/// Handlers are kept by their Id. Every registered handler's task list is scanned to reject
/// duplicates before a new request starts.
/// </summary>
public class ManagementService : ServiceBase<IApplicationManagerContext>, IManagementService
{
    #region Fields

    private readonly IConsumer<ManagementTaskRequestEvent> _managementTaskRequestConsumer;
    private readonly IManagementTaskApiClient _managementTaskApiClient;
    /// <summary>
    /// Concurrent map, so registration, de-registration and dispatch can run at the same time
    /// without extra locking. A handler whose Id is Guid.Empty is never added.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, IManagementTaskHandler> _managementTaskHandlers = new();

    #endregion

    #region Constructors

    public ManagementService(ILifetimeScope lifetimeScope,
        IConsumer<ManagementTaskRequestEvent> managementTaskRequestConsumer,
        IManagementTaskApiClient managementTaskApiClient) : base(lifetimeScope)
    {
        _managementTaskRequestConsumer = managementTaskRequestConsumer;
        _managementTaskApiClient = managementTaskApiClient;
    }

    #endregion

    #region Protected - Internal Methods

    protected override async Task<bool> StartInternalAsync(IServiceRequest request)
    {
        // Each request event received from this point is sent through the same dispatch path as a
        // direct call. The bool result is dropped, so failures from events show only in the log.
        await _managementTaskRequestConsumer.StartAsync(ManagementTaskRequestEvent.TopicKey.ToString(), 1,
            async (ManagementTaskRequestEvent managementTaskRequestEvent) =>
            {
                await RunManagementTaskInternalAsync(managementTaskRequestEvent.Data);
            });
        // The consumer is started before the base start finishes, so the service is listening by
        // the time it reports itself started.
        return await base.StartInternalAsync(request);
    }

    protected override async Task<bool> StopInternalAsync(IServiceRequest request)
    {
        // Consumption stops first, so no new event can dispatch work while the base service is
        // shutting down.
        await _managementTaskRequestConsumer.StopAsync();
        return await base.StopInternalAsync(request);
    }

    #endregion

    #region Interface Implementations

    public Task<IServiceResponse<bool>> RegisterManagementTaskHandlerAsync(IServiceRequest<IManagementTaskHandler> request)
    {
        return TryServiceResponse(() =>
        {
            IManagementTaskHandler managementTaskHandler = request.Data;
            // The first condition that matches sets the message, and the return value is later
            // read back from that message. The order matters: an empty Id is rejected before the
            // map is checked.
            string msg = managementTaskHandler.Id == Guid.Empty ? $"Management task handler doesn't have a unique ID : {managementTaskHandler}" :
                _managementTaskHandlers.ContainsKey(managementTaskHandler.Id) ? $"Management task handler is already registered: {managementTaskHandler}" :
                !_managementTaskHandlers.TryAdd(managementTaskHandler.Id, managementTaskHandler) ? $"Unable to register management task handler: {managementTaskHandler}" :
                $"Management task handler is successfully registered: {managementTaskHandler}";

            Logger.LogDebug(msg);

            // Registering an Id that is already present still counts as success, so registering
            // the same handler twice returns true both times.
            return msg.StartsWith("Management task handler is successfully registered:") || msg.StartsWith("Management task handler is already registered:");
        }).AsTaskResult();
    }

    public Task<IServiceResponse<bool>> DeRegisterManagementTaskHandlerAsync(IServiceRequest<IManagementTaskHandler> request)
    {
        return TryServiceResponse(() =>
        {
            IManagementTaskHandler managementTaskHandler = request.Data;
            // The checks mirror registration. An empty Id or an unknown Id produces a message that
            // is not the success one.
            string msg = managementTaskHandler.Id == Guid.Empty ? $"Management task handler doesn't have a unique ID : {managementTaskHandler}" :
                !_managementTaskHandlers.ContainsKey(managementTaskHandler.Id) ? $"Management task handler is not registered: {managementTaskHandler}" :
                !_managementTaskHandlers.TryRemove(managementTaskHandler.Id, out _) ? $"Unable to de-register management task handler: {managementTaskHandler}" :
                $"Management task handler is successfully de-registered: {managementTaskHandler}";

            Logger.LogDebug(msg);

            // Unlike registration, de-registering a handler that is not registered returns false.
            return msg.StartsWith("Management task handler is successfully de-registered:");
        }).AsTaskResult();
    }

    public async Task<IServiceResponse<bool>> RunManagementTasksAsync(IServiceRequest<IEnumerable<ManagementTaskRequest>> request)
    {
        return await TryServiceResponseAsync(async () =>
        {
            // A null list is treated as empty, and an empty list returns true.
            IEnumerable<ManagementTaskRequest> taskRequests = request.Data ?? Array.Empty<ManagementTaskRequest>();
            bool result = true;
            foreach (var taskRequest in taskRequests)
            {
                bool state = result;
                // The next request is always dispatched, even after an earlier one fails. The
                // result is the AND of every dispatch: for three requests that give true, false,
                // true, all three start and the call returns false.
                bool subresult = await RunManagementTaskInternalAsync(taskRequest);
                result = state && subresult;
            }

            return result;
        });
    }

    public async Task<IServiceResponse<bool>> RunManagementTaskAsync(IServiceRequest<ManagementTaskRequest> request)
    {
        return await TryServiceResponseAsync(async () =>
        {
            ManagementTaskRequest taskRequest = request.Data;
            // The result only says whether the task was dispatched to a handler, not whether the
            // handler later succeeded.
            return await RunManagementTaskInternalAsync(taskRequest);
        });
    }

    public async Task<IServiceResponse<IEnumerable<ManagementTaskInfo>>> InjectExistingTasksAsync(IServiceRequest<IEnumerable<ManagementTaskInfo>> request)
    {
        async Task<List<ManagementTaskInfo>> InnerInjectExistingTasksAsync()
        {
            // Saved tasks are read as a JSON list of ManagementTask from Data/management_task.data
            // under the workspace path. A missing or blank file gives an empty list.
            string path = Path.Join(IRuntimeInfo.WorkspacePathS, "Data", "management_task.data");
            string managementTaskData = File.Exists(path) ? await File.ReadAllTextAsync(path) : string.Empty;
            IList<ManagementTask> persistedManagementTaskRequests = !string.IsNullOrWhiteSpace(managementTaskData) ?
                managementTaskData.JsonDeserialize<IList<ManagementTask>>() :
                new List<ManagementTask>();

            // A copy of the caller's list, so entries can be added without touching the request
            // data. Null input starts from an empty list.
            List<ManagementTaskInfo> _managementTaskInfos = request.Data?.ToList() ?? new List<ManagementTaskInfo>();

            foreach (var persistedManagementTaskRequest in persistedManagementTaskRequests)
            {
                // A saved task is added only when no existing entry has an Id equal to its
                // RequestId. This prevents duplicates and keeps entries the caller already
                // supplied.
                if (_managementTaskInfos.All(item => item.Id != persistedManagementTaskRequest.RequestId))
                {
                    ManagementTaskInfo managementTaskInfo = new()
                    {
                        Id = persistedManagementTaskRequest.RequestId,
                        TaskType = persistedManagementTaskRequest.TaskAction.ToString(),
                        CreatedAt = persistedManagementTaskRequest.RequestDate,
                        Status = await Interoperability.Extensions.TaskExtensions.TryAsync(async () => await _managementTaskApiClient.GetMaintenanceTaskStatusAsync(persistedManagementTaskRequest.RequestId), options =>
                        {
                            // Up to 3 retries 5 seconds apart per status request. Each failure is
                            // logged, so one slow cloud call can delay the whole merge.
                            options.RetryCount = 3;
                            options.RetryInterval = TimeSpan.FromSeconds(5);
                            options.ExceptionHandler = (exception, tryNumber) => Logger.LogError(exception, "Cloud-side task status check failed!");
                        }),
                        IsActive = true
                    };

                    _managementTaskInfos.Add(managementTaskInfo);
                }
            }

            return _managementTaskInfos;
        }

        return await TryServiceResponseAsync(InnerInjectExistingTasksAsync);
    }

    #endregion

    #region Private Methods

    private Task<bool> RunManagementTaskInternalAsync(ManagementTaskRequest taskRequest)
    {
        try
        {
            // Values is taken once, and all checks below run against this set of handlers.
            var handlers = _managementTaskHandlers.Values;

            // Task statuses below RanToCompletion are Created, WaitingForActivation, WaitingToRun,
            // Running and WaitingForChildrenToComplete. A request whose Id matches a task in any
            // of these states is rejected.
            if (handlers.Any(handler => handler.Tasks.Any(task => task.RequestId == taskRequest.Id && task.Status < TaskStatus.RanToCompletion)))
            {
                throw Context.MessageFactory.CreateActivityException(this,
                    origin: ActivityOrigin.LocalService,
                    domain: ActivityDomain.Core,
                    type: ActivityExceptionType.Handled,
                    characteristics: ActivityCharacteristics.Execute, errorCode: 0, name: "",
                    exceptionMessage: "Requested task is already being processed!");
            }

            // A second guard: only one unfinished task may exist per subject and action pair, even
            // when the request Ids differ.
            if (handlers.Any(handler => handler.Tasks.Any(task => task.TaskSubject == taskRequest.TaskSubject &&
            task.TaskAction == taskRequest.TaskAction && task.Status < TaskStatus.RanToCompletion)))
            {
                throw Context.MessageFactory.CreateActivityException(this,
                    origin: ActivityOrigin.LocalService,
                    domain: ActivityDomain.Core,
                    type: ActivityExceptionType.Handled,
                    characteristics: ActivityCharacteristics.Execute, errorCode: 0, name: "",
                    exceptionMessage: "There are other ongoing tasks that of the same type!");
            }

            // If several handlers accept the request, the one used is the first that the
            // dictionary enumerates.
            var handler = handlers.FirstOrDefault(handler => handler.CanHandle(taskRequest));
            if (handler == null)
            {
                throw Context.MessageFactory.CreateActivityException(this,
                    origin: ActivityOrigin.LocalService,
                    domain: ActivityDomain.Core,
                    type: ActivityExceptionType.Handled,
                    characteristics: ActivityCharacteristics.Execute, errorCode: 0, name: "",
                    exceptionMessage: "No handler found for requested management task!");
            }

            Logger.LogDebug("Starting management task: {ManagementTaskRequest}", taskRequest.ToString());
            // The handler runs without being awaited. When it finishes, the continuation sends the
            // outcome to HandleManagementTaskResultAsync, so true here only means the task
            // started.
            handler.HandleAsync(taskRequest).ContinueWith(async t => await HandleManagementTaskResultAsync(t));
            return Task.FromResult(true);
        }
        catch (Exception e)
        {
            Logger.LogError(e, "Management task handling failed! Requested task: {ManagementTaskRequest}", taskRequest);
            return Task.FromResult(false);
        }
    }

    private async Task HandleManagementTaskResultAsync(ManagementTask task)
    {
        // A faulted task is logged as an error, and any other outcome as a completion. In both
        // cases the result event below is still published.
        if (task.Exception != null)
        {
            Logger.LogError(task.Exception, "Management task handling failed! Task: {ManagementTask}", task);
        }
        else
        {
            Logger.LogDebug(task.Exception, "Management task completed: {ManagementTask}", task.ToString());
        }
        // A stateful event that carries the finished task is built and published on its own topic,
        // so listeners get both successful and failed results.
        ManagementTaskResultEvent taskResultEvent = Context.EventFactory.CreateStatefulEvent<ManagementTask, ManagementTaskResultEvent, ApplicationTopic>(this, task);
        await Context.Publisher.PublishAsync(taskResultEvent, taskResultEvent.Topic);
    }

    #endregion
}
