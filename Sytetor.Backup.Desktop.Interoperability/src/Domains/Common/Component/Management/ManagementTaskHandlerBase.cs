using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using Autofac;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Audit;
using Sytetor.Backup.Desktop.Interoperability.Base.Context;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.ExceptionHandling;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.RemoteManagement;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using Newtonsoft.Json;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Common.Component.Management;

/// <summary>
/// Base for handlers of remote management tasks. It refuses duplicates, tracks running tasks by
/// task id, and lets them be cancelled.
/// </summary>
public abstract class ManagementTaskHandlerBase<TContext> : ComponentBase<TContext>, IManagementTaskHandler
    where TContext : IContext
{
    private readonly ICommonContext _commonContext;

    /// <summary>
    /// Holds the handler's own token source for each running task, keyed by task id.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, CancellationTokenSource> _cancellation = new();
    /// <summary>
    /// Every task this handler has started is kept here, including finished ones. Nothing in this
    /// class removes entries.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, ManagementTask> _tasks = new();
    /// <summary>
    /// Every handler instance uses this same file path.
    /// </summary>
    protected readonly string ManagementTaskRequestPersistencyFilePath = Path.Join(IRuntimeInfo.WorkspacePathS, "Data", "management_task.data");

    protected ManagementTaskHandlerBase(ILifetimeScope lifetimeScope) : base(lifetimeScope)
    {
        _commonContext = lifetimeScope.Resolve<ICommonContext>();
        Id = Guid.NewGuid();
    }

    public virtual ManagementTask CurrentTask { get; protected set; }
    
    /// <summary>
    /// Only tasks owned by this instance, in case a task instance is shared with another handler.
    /// </summary>
    public IEnumerable<ManagementTask> Tasks => _tasks.Values
        .Where(task => task.Handler == this);

    #region Abstractions
    /// <summary>
    /// Check if the handler can handle the specified request.
    /// </summary>
    /// <param name="managementTaskSubject">management task subject</param>
    /// <param name="managementTaskAction">management task action</param>
    /// <returns>True if the handler can handle the request. Otherwise, false.</returns>
    public abstract bool CanHandle(ManagementTaskSubject managementTaskSubject, ManagementTaskAction managementTaskAction);

    /// <summary>
    /// Check if the handler can handle the specified request.
    /// </summary>
    /// <param name="managementTaskRequest">management task request</param>
    /// <returns>True if the handler can handle the request. Otherwise, false.</returns>
    public virtual bool CanHandle(ManagementTaskRequest managementTaskRequest)
    {
        return CanHandle(managementTaskRequest.TaskSubject, managementTaskRequest.TaskAction);
    }

    /// <summary>
    /// Handles the request. This method waits until the task is completed.
    /// </summary>
    /// <param name="managementTaskRequest">Request</param>
    /// <returns>The completed management task.</returns>
    /// <param name="cancellationToken">Cancellation support</param>
    public ManagementTask Handle(ManagementTaskRequest managementTaskRequest, CancellationToken cancellationToken = default)
    {
        ManagementTask task = HandleAsync(managementTaskRequest, cancellationToken);
        // Blocks until the task has finished: RanToCompletion, Canceled and Faulted all count as
        // finished.
        task.Watch(subject => subject.Status >= TaskStatus.RanToCompletion)
            .WaitFor(true);
        return task;
    }

    /// <summary>
    /// Asynchronously handles the request. The task returned can be awaited and its properties observed.
    /// </summary>
    /// <param name="managementTaskRequest">Request</param>
    /// <param name="cancellationToken">Cancellation support</param>
    /// <returns>Management task. This instance should be used to watch a management task's status until it completes execution.</returns>
    /// <exception cref="ActivityException">Thrown when request has failed.</exception>
    public virtual ManagementTask HandleAsync(ManagementTaskRequest managementTaskRequest,
        CancellationToken cancellationToken = default)
    {
        // Check for duplicated ongoing tasks...
        if (Tasks.Any(task => task.RequestId == managementTaskRequest.Id && task.Status < TaskStatus.RanToCompletion))
        {
            throw _commonContext.MessageFactory.CreateActivityException(this, ActivityOrigin.LocalService,
                ActivityDomain.Core, ActivityCharacteristics.Execute, ActivityExceptionType.Conflict,
                0, string.Empty, exceptionMessage: "The request is already being processed at the moment!");
        }
        
        // Check for ongoing tasks of the same type...
        if (Tasks.Any(task => task.TaskSubject == managementTaskRequest.TaskSubject && task.TaskAction == managementTaskRequest.TaskAction && task.Status < TaskStatus.RanToCompletion))
        {
            throw _commonContext.MessageFactory.CreateActivityException(this, ActivityOrigin.LocalService,
                ActivityDomain.Core, ActivityCharacteristics.Execute, ActivityExceptionType.Conflict,
                0, string.Empty, exceptionMessage: "There are other ongoing tasks that of the same type!");
        }
        
        if (!CanHandle(managementTaskRequest))
        {
            throw _commonContext.MessageFactory.CreateActivityException(this, ActivityOrigin.LocalService,
                ActivityDomain.Core, ActivityCharacteristics.Execute, ActivityExceptionType.NotImplemented,
                0, string.Empty, exceptionMessage: "The requested management task cannot be fulfilled.!");
        }

        // The handler keeps its own source so it can cancel the task itself. The linked token also
        // reacts to the caller's token.
        var tokenSource = new CancellationTokenSource();
        CancellationTokenSource linkedTokenSource = CancellationTokenSource
            .CreateLinkedTokenSource(tokenSource.Token, cancellationToken);
        var managementTask =
            ManagementTask.RunAsync(managementTaskRequest, HandleInternalAsync, linkedTokenSource.Token);
        // Handler is set after the task starts, so this task shows in Tasks only once it has been
        // added to _tasks.
        managementTask.Handler = this;
        
        // The task is already running when this fails. The exception does not stop it.
        if (!_cancellation.TryAdd(managementTask.Id, tokenSource))
        {
            throw _commonContext.MessageFactory.CreateActivityException(this, ActivityOrigin.LocalService,
                ActivityDomain.Core, ActivityCharacteristics.Execute, ActivityExceptionType.NotImplemented,
                0, string.Empty, exceptionMessage: "Couldn't store cancellation data for the task.!");
        }

        if (!_tasks.TryAdd(managementTask.Id, managementTask))
        {
            // If the task cannot be tracked, its cancellation entry is removed and cancelled, so
            // an untracked task does not keep running.
            if (_cancellation.TryRemove(managementTask.Id, out var cts))
            {
                cts.Cancel();
            }

            throw _commonContext.MessageFactory.CreateActivityException(this, ActivityOrigin.LocalService,
                ActivityDomain.Core, ActivityCharacteristics.Execute, ActivityExceptionType.NotImplemented,
                0, string.Empty, exceptionMessage: "Couldn't store cancellation data for the task.!");
        }
        
        return managementTask;
    }

    /// <summary>
    /// Cancels the task by its request id, if the task is still being processed. 
    /// </summary>
    /// <param name="managementTaskRequestId">Management Task Request Id</param>
    public Task<ManagementTask?> CancelAsync(Guid managementTaskRequestId)
    {
        // Takes the newest task for the request that is still running. If there is none, null is
        // passed on and nothing is cancelled.
        return CancelAsync(Tasks.OrderByDescending(task => task.RequestDate).FirstOrDefault(task => task.RequestId == managementTaskRequestId && task.Status < TaskStatus.RanToCompletion));
    }

    
    /// <summary>
    /// Cancels the task of the given request, if the task is still being processed. 
    /// </summary>
    /// <param name="managementTaskRequest">Management Task Request</param>
    public Task<ManagementTask?> CancelAsync(ManagementTaskRequest? managementTaskRequest)
    {
        ManagementTask task = null;
        // _tasks and _cancellation are keyed by task id: a task passed in is found by its own Id, a
        // request by the newest task made from it.
        var taskId = managementTaskRequest is ManagementTask ? managementTaskRequest.Id : Tasks.OrderByDescending(item => item.RequestDate).FirstOrDefault(item => item.RequestId == managementTaskRequest?.Id)?.Id;
        if (taskId != null && _tasks.TryGetValue(taskId.Value, out task))
        {
            // A task that has already finished is returned as it is, without being cancelled.
            if (task.Status < TaskStatus.RanToCompletion)
            {
                if (_cancellation.TryGetValue(task.Id, out var cancellationTokenSource))
                {
                    cancellationTokenSource.Cancel();
                }
            }
        }

        // Completes synchronously. The returned task may be null.
        return Task.FromResult(task);
    }

    /// <summary>
    /// Handles the service request internally. This method is expected to block until the service request is handled.
    /// </summary>
    /// <param name="request">Service request</param>
    /// <param name="cancellationToken">Cancellation support</param>
    /// <returns>True if request is handled successfully. Otherwise, false.</returns>
    protected virtual bool HandleInternal(ManagementTaskRequest request, CancellationToken cancellationToken)
    {
        // Blocks the calling thread on the async version. ConfigureAwait(false) stops the
        // continuation from needing the caller's synchronization context.
        return HandleInternalAsync(request, cancellationToken).ConfigureAwait(false).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Handles the service request internally, asynchronously. This method is expected to block until the service
    /// request is handled.
    /// </summary>
    /// <param name="request">Service request</param>
    /// <param name="cancellationToken">Cancellation support</param>
    /// <returns>True if request is handled successfully. Otherwise, false.</returns>
    protected abstract Task<bool> HandleInternalAsync(ManagementTaskRequest request, CancellationToken cancellationToken);
    #endregion

    #region Management Task Persistence
    /// <summary>
    /// Read, modify, write on a shared file. Calls that run at the same time can overwrite each
    /// other's changes.
    /// </summary>
    protected virtual async Task<bool> PersistRequestAsync(ManagementTask managementTask)
    {
        var existingJson = File.Exists(ManagementTaskRequestPersistencyFilePath) ? await File.ReadAllTextAsync(ManagementTaskRequestPersistencyFilePath) : string.Empty;
        IList<ManagementTask> managementTasks = !string.IsNullOrWhiteSpace(existingJson)
            ? existingJson.JsonDeserialize<IList<ManagementTask>>()
            : new List<ManagementTask>();
        // Removes any older record with the same id first, so each task is stored only once.
        foreach (var existingManagementTask in managementTasks.Where(item => item.Id == managementTask.Id).ToList())
        {
            managementTasks.Remove(existingManagementTask);
        }
        managementTasks.Add(managementTask);
        // The file is rewritten in full each time, as compact JSON.
        await File.WriteAllTextAsync(ManagementTaskRequestPersistencyFilePath, managementTasks.JsonSerialize(Formatting.None));

        return true;
    }

    /// <summary>
    /// Removes the task from the list that was read, then writes the rest back, so records of
    /// other tasks are kept.
    /// </summary>
    protected virtual async Task<bool> DepersistRequestAsync(ManagementTask managementTaskRequest)
    {
        if (File.Exists(ManagementTaskRequestPersistencyFilePath))
        {
            var json = await File.ReadAllTextAsync(ManagementTaskRequestPersistencyFilePath);
            IList<ManagementTask> managementTasks = !string.IsNullOrWhiteSpace(json)
                ? json.JsonDeserialize<IList<ManagementTask>>()
                : new List<ManagementTask>();
            foreach (var existingManagementTask in managementTasks.Where(item => item.Id == managementTaskRequest.Id).ToList())
            {
                managementTasks.Remove(existingManagementTask);
            }
            await File.WriteAllTextAsync(ManagementTaskRequestPersistencyFilePath, managementTasks.JsonSerialize(Formatting.None));
        }
        return true;
    }
    #endregion
    
    #region Logging
    /// <summary>
    /// Always logs at Error level. The message template and its arguments are passed through
    /// unchanged.
    /// </summary>
    protected void LogTaskActivity(Exception? exception, string logContent, params object[] args)
    {
        Logger.LogError(exception, logContent, args);
    }
    
    protected void LogTaskActivity(LogLevel logLevel, string logContent, params object[] args)
    {
        // The content is pre-formatted, so it reaches the logger as a single value instead of
        // separate structured properties.
        Logger.Log(logLevel, "Management task {ManagementTask}: {LogContent}", CurrentTask?.ToString(), FormatLogTemplate(logContent, args));
    }

    /// <summary>
    /// Turns a named template into a positional one and formats it. Example: "Copied {Count} to
    /// {Path}" with args 3 and "D:" becomes "Copied {0} to {1}", which gives "Copied 3 to D:".
    /// </summary>
    internal static string FormatLogTemplate(string template, object[] args)
    {
        // Also matches destructuring placeholders such as "{@Item}", and placeholders with format
        // specifiers, like "{X:N2}", whose specifier is kept.
        Match match = Regex.Match(template, "\\{(@?\\w+)(:[^}]*)?}");
        if (!match.Success)
        {
            return template;
        }

        // Only the first placeholder is checked. If it is numeric, the whole template is treated
        // as positional.
        if (int.TryParse(match.Groups[1].Value, out _))
        {
            // string.Format throws a FormatException if there are fewer args than placeholder
            // indexes, or if the braces are malformed.
            return string.Format(template, args);
        }

        var segments = new List<string>();
        int position = 0;
        int index = 0;
        while (match.Success)
        {
            if (match.Index > position)
            {
                // Named placeholders are numbered in order of appearance. A name that repeats gets
                // a new index, which uses up another argument.
                segments.Add(template.Substring(position, match.Index - position) + $"{{{index}{match.Groups[2].Value}}}");
            }
            else
            {
                segments.Add($"{{{index}{match.Groups[2].Value}}}");
            }
            position = match.Index + match.Value.Length;
            match = match.NextMatch();
            index++;
        }
        // Adds the text after the last placeholder, which may be empty.
        segments.Add(template.Substring(position));

        return string.Format(string.Join(string.Empty, segments), args);
    }
    #endregion
    
    #region Utility
    public override string ToString()
    {
        return $"'{Name}'";
    }
    #endregion
}
