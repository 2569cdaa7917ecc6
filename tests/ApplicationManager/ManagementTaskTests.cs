using Autofac;
using Microsoft.EntityFrameworkCore;
using System.Reflection;
using Sytetor.Backup.Desktop.ApplicationManager.Component;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.RemoteManagement;
using Sytetor.Backup.Desktop.Interoperability.Domains.Logging;
using Xunit;

namespace Sytetor.Backup.Desktop.Tests.ApplicationManager;

[Collection("Agent container")]
public class ManagementTaskTests
{
    // The logging module and the agent's database context come from other parts; the application
    // manager module and the maintenance handler only take them in.
    private static AgentContainer CreateAgent() =>
        new(builder =>
        {
            builder.Register(_ => DispatchProxy.Create<ILoggingModule, AbsentPart>()).As<ILoggingModule>();
            builder.Register(_ => new DbContext(new DbContextOptionsBuilder().Options)).As<DbContext>();
        });

    [Fact]
    public async Task InitializedModule_DispatchesATaskToTheHandlerThatTakesItsSubjectAndAction()
    {
        using var agent = CreateAgent();
        Assert.True(await agent.Resolve<IApplicationManagerModule>().InitializeAsync(this));
        var managementService = agent.Resolve<IManagementService>();
        var restart = new ManagementTaskRequest { Id = Guid.NewGuid(), TaskSubject = ManagementTaskSubject.Application, TaskAction = ManagementTaskAction.Restart };

        var response = await managementService.RunManagementTaskAsync(managementService.Context.MessageFactory.CreateServiceRequest(this, restart));

        Assert.True(response.Data);
        Assert.Contains(agent.Resolve<ApplicationManagementTaskHandler>().Tasks, task => task.RequestId == restart.Id);
        Assert.DoesNotContain(agent.Resolve<MaintenanceSyncTaskHandler>().Tasks, task => task.RequestId == restart.Id);
    }

    [Fact]
    public async Task TaskThatNoHandlerTakes_IsRefused()
    {
        using var agent = CreateAgent();
        await agent.Resolve<IApplicationManagerModule>().InitializeAsync(this);
        var managementService = agent.Resolve<IManagementService>();
        var verify = new ManagementTaskRequest { Id = Guid.NewGuid(), TaskSubject = ManagementTaskSubject.ShareModule, TaskAction = ManagementTaskAction.Verify };

        var response = await managementService.RunManagementTaskAsync(managementService.Context.MessageFactory.CreateServiceRequest(this, verify));

        Assert.False(response.Data);
        Assert.Contains(agent.Log, line => line.Contains("No handler found for requested management task!"));
    }
}
