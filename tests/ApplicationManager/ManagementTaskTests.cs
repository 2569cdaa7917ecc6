/*
 * Tests how the agent's management service hands a task request to a handler and how handlers run,
 * cancel, persist and log tasks. The service gives a request to the handler whose CanHandle
 * accepts its subject and action, and refuses a request that no handler takes. A nested handler
 * that waits until it is cancelled exposes the base class's protected persistence and logging
 * calls so tests can reach them. Tests that build a StartupContainer run in the "Agent container"
 * collection, one at a time. Two tests instead build a bare Autofac container that holds only a
 * proxied common context.
 */
using System.Reflection;
using Autofac;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.ApplicationManager.Component;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Component.Management;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.RemoteManagement;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using Sytetor.Backup.Desktop.Tests.Interoperability;
using Sytetor.Backup.Desktop.Tests.Share;
using Xunit;

namespace Sytetor.Backup.Desktop.Tests.ApplicationManager;

[Collection("Agent container")]
public class ManagementTaskTests
{
    [Fact]
    public async Task InitializedModule_DispatchesATaskToTheHandlerThatTakesItsSubjectAndAction()
    {
        using var agent = new StartupContainer();
        // The module's initialisation must succeed before its management service can dispatch
        // anything; this instance is passed as the caller.
        Assert.True(await agent.Resolve<IApplicationManagerModule>().InitializeAsync(this));
        var managementService = agent.Resolve<IManagementService>();
        // Application subject with the PerformanceProfiling action, the pair the profiling handler
        // is expected to accept.
        var profiling = new ManagementTaskRequest { Id = Guid.NewGuid(), TaskSubject = ManagementTaskSubject.Application, TaskAction = ManagementTaskAction.PerformanceProfiling };

        var response = await managementService.RunManagementTaskAsync(managementService.Context.MessageFactory.CreateServiceRequest(this, profiling));

        Assert.True(response.Data);
        // Each handler keeps the tasks it was given in Tasks, matched here by request id: the
        // request must sit with the profiling handler only, not with the application handler.
        Assert.Contains(agent.Resolve<PerformanceProfilingTaskHandler>().Tasks, task => task.RequestId == profiling.Id);
        Assert.DoesNotContain(agent.Resolve<ApplicationManagementTaskHandler>().Tasks, task => task.RequestId == profiling.Id);
    }

    [Fact]
    public async Task TaskThatNoHandlerTakes_IsRefused()
    {
        using var agent = new StartupContainer();
        // The initialisation result is not asserted here; the test only needs the handlers to be
        // in place.
        await agent.Resolve<IApplicationManagerModule>().InitializeAsync(this);
        var managementService = agent.Resolve<IManagementService>();
        // ShareModule with Verify is a pair that no registered handler accepts.
        var verify = new ManagementTaskRequest { Id = Guid.NewGuid(), TaskSubject = ManagementTaskSubject.ShareModule, TaskAction = ManagementTaskAction.Verify };

        var response = await managementService.RunManagementTaskAsync(managementService.Context.MessageFactory.CreateServiceRequest(this, verify));

        // A refused task answers false rather than throwing, and the refusal is written to the
        // agent's captured log.
        Assert.False(response.Data);
        Assert.Contains(agent.Log, line => line.Contains("No handler found for requested management task!"));
    }

    [Fact]
    public async Task TaskThatFinishesBeforeItsContinuationIsSet_StillDeliversItsOutcome()
    {
        var request = new ManagementTaskRequest { Id = Guid.NewGuid(), TaskSubject = ManagementTaskSubject.Application, TaskAction = ManagementTaskAction.PerformanceProfiling };
        // The delegate finishes at once with 42, so the task is likely done before any
        // continuation is attached.
        var task = ManagementTask.RunAsync(request, (_, _) => Task.FromResult(42));
        // Polls for up to 5 s (500 × 10 ms); IsSuccessful stays null until the task has finished.
        for (var i = 0; i < 500 && task.IsSuccessful == null; i++)
            await Task.Delay(10);

        ManagementTask? delivered = null;
        // A continuation attached after completion must still be called, with the finished task
        // itself.
        task.ContinueWith(finished => delivered = finished);
        // Gives the late continuation up to 1 s to run.
        for (var i = 0; i < 100 && delivered == null; i++)
            await Task.Delay(10);

        Assert.Same(task, delivered);
        Assert.Equal(42, delivered!.Result);
    }

    /// <summary>
    /// Accepts every subject and action. Its work awaits an infinite delay, so a task stays running
    /// until its token is cancelled; the delay then throws, which leaves the task Canceled and
    /// never reaches the return.
    /// </summary>
    private class WaitingHandler(ILifetimeScope lifetimeScope) : ManagementTaskHandlerBase<ICommonContext>(lifetimeScope)
    {
        public override bool CanHandle(ManagementTaskSubject managementTaskSubject, ManagementTaskAction managementTaskAction) => true;

        protected override async Task<bool> HandleInternalAsync(ManagementTaskRequest request, CancellationToken cancellationToken)
        {
            await Task.Delay(Timeout.Infinite, cancellationToken);
            return true;
        }

        public Task<bool> PersistAsync(ManagementTask task) => PersistRequestAsync(task);
        public Task<bool> DepersistAsync(ManagementTask task) => DepersistRequestAsync(task);
        public void Log(string template, params object[] args) => LogTaskActivity(LogLevel.Information, template, args);
    }

    [Fact]
    public void ActivityWithAFormattedPlaceholder_IsLoggedWithItsValues()
    {
        using var agent = new StartupContainer();

        // The template is formatted with its placeholders' format specifiers, so 7 under D3
        // becomes "007".
        new WaitingHandler(agent.Container).Log("Copied {Count:D3} files to {Path}", 7, "D:");

        Assert.Contains(agent.Log, line => line.Contains("Copied 007 files to D:"));
    }

    [Fact]
    public async Task RunningTask_IsCancelledThroughItsOriginalRequest()
    {
        var builder = new ContainerBuilder();
        // DispatchProxy builds an ICommonContext from StreamCompressorTests.UnusedContext; it is
        // the only registration, supplying the context type the handler base is built on.
        builder.RegisterInstance(DispatchProxy.Create<ICommonContext, StreamCompressorTests.UnusedContext>()).As<ICommonContext>();
        var handler = new WaitingHandler(builder.Build());
        var request = new ManagementTaskRequest { Id = Guid.NewGuid(), TaskSubject = ManagementTaskSubject.Application, TaskAction = ManagementTaskAction.Verify };

        var task = handler.HandleAsync(request);

        // Cancelling with the same request must find the running task and return that very
        // instance.
        Assert.Same(task, await handler.CancelAsync(request));
        // TaskStatus orders RanToCompletion before Canceled and Faulted, so any value below it
        // means the task has not finished; the loop waits up to 5 s.
        for (var i = 0; i < 500 && task.Status < TaskStatus.RanToCompletion; i++)
            await Task.Delay(10);
        Assert.Equal(TaskStatus.Canceled, task.Status);
    }

    [Fact]
    public async Task DepersistingOneTask_KeepsTheOtherPersistedTasks()
    {
        var builder = new ContainerBuilder();
        builder.RegisterInstance(DispatchProxy.Create<ICommonContext, StreamCompressorTests.UnusedContext>()).As<ICommonContext>();
        var handler = new WaitingHandler(builder.Build());
        // Persisted tasks are kept as a JSON list in this file under the workspace's Data folder.
        var path = Path.Join(IRuntimeInfo.WorkspacePathS, "Data", "management_task.data");
        // Creates the Data folder in case the workspace does not have one yet.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var first = ManagementTask.Create(new ManagementTaskRequest { Id = Guid.NewGuid(), TaskSubject = ManagementTaskSubject.Application, TaskAction = ManagementTaskAction.Verify });
        var second = ManagementTask.Create(new ManagementTaskRequest { Id = Guid.NewGuid(), TaskSubject = ManagementTaskSubject.Application, TaskAction = ManagementTaskAction.Verify });

        await handler.PersistAsync(first);
        await handler.PersistAsync(second);
        await handler.DepersistAsync(first);
        // Read after the first removal only. A missing file gives an empty list, which then fails
        // the check for the second task.
        var kept = System.IO.File.Exists(path) ? (await System.IO.File.ReadAllTextAsync(path)).JsonDeserialize<List<ManagementTask>>()! : [];
        // Also removes the second task, so later tests do not find it in the file.
        await handler.DepersistAsync(second);

        Assert.DoesNotContain(kept, task => task.Id == first.Id);
        Assert.Contains(kept, task => task.Id == second.Id);
    }
}
