/*
 * Connects the task scheduling service to the module lifecycle. Each lifecycle override wraps the
 * requester in a service request and calls the service. Only a successful response lets it go on
 * to the matching base method. Pausing reuses the service's stop call and resuming reuses its
 * start call, so the service is never paused as such. A failed or false response is logged and
 * returns false before the base method runs.
 */
#region Using Directives

using Autofac;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Module;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.TaskScheduling;
using Sytetor.Backup.Desktop.Interoperability.Domains.TaskScheduling.Contexts;
using Sytetor.Backup.Desktop.Interoperability.Domains.TaskScheduling.Services;

#endregion

namespace Sytetor.Backup.Desktop.TaskScheduling;

public class TaskSchedulingModule
     :
        ModuleBase<ITaskSchedulingContext>,
        ITaskSchedulingModule
{
    private readonly ITaskSchedulingService _taskSchedulingService;

    /// <summary>
    /// Sets fixed metadata: the Guid is a constant, so every instance reports the same Id, and each
    /// starts Idle as a Core module needing a Standard license.
    /// </summary>
    public TaskSchedulingModule(ILifetimeScope lifetimeScope,
                                        ITaskSchedulingService taskSchedulingService) : base(lifetimeScope)
    {
        Id = Guid.Parse("{519184B3-102D-4DDA-AD44-7C2132595FD4}");
        Name = "Task Scheduling Module";
        RequiredLicense = LicenseType.Standard;
        Status = ModuleStatus.Idle;
        Type = ModuleType.Core;
        _taskSchedulingService = taskSchedulingService;
    }

    public override async Task<Boolean> StartAsync(Object requester)
    {
        var serviceResponse = await _taskSchedulingService.StartAsync(Context.MessageFactory.CreateServiceRequest(requester));
        // A successful response whose Data is false also counts as failure, and in either case the
        // base StartAsync is never awaited.
        if (!serviceResponse.IsSuccessful || !serviceResponse.Data)
        {
            Logger.LogError(null, Context.MessageFactory.CreateComponentException(this, "Unable to start module ' TaskSchedulingModule'."));
            return false;
        }

        return await base.StartAsync(requester);
    }

    public override async Task<Boolean> StopAsync(Object requester)
    {
        var serviceResponse = await _taskSchedulingService.StopAsync(Context.MessageFactory.CreateServiceRequest(requester));
        // Same rule as in StartAsync: if the service does not confirm the stop, the base StopAsync
        // is skipped and false is returned.
        if (!serviceResponse.IsSuccessful || !serviceResponse.Data)
        {
            Logger.LogError(null, Context.MessageFactory.CreateComponentException(this, "Unable to stop module ' TaskSchedulingModule'."));
            return false;
        }

        return await base.StopAsync(requester);
    }

    public override async Task<Boolean> PauseAsync(Object requester)
    {
        // Pausing maps to the service's StopAsync, and ResumeAsync maps back to StartAsync, so a
        // pause then resume is a full service stop and restart.
        var serviceResponse = await _taskSchedulingService.StopAsync(Context.MessageFactory.CreateServiceRequest(requester));
        if (!serviceResponse.IsSuccessful || !serviceResponse.Data)
        {
            Logger.LogError(null, Context.MessageFactory.CreateComponentException(this, "Unable to pause module ' TaskSchedulingModule'."));
            return false;
        }

        return await base.PauseAsync(requester);
    }

    public override async Task<Boolean> ResumeAsync(Object requester)
    {
        var serviceResponse = await _taskSchedulingService.StartAsync(Context.MessageFactory.CreateServiceRequest(requester));
        if (!serviceResponse.IsSuccessful || !serviceResponse.Data)
        {
            Logger.LogError(null, Context.MessageFactory.CreateComponentException(this, "Unable to resume module ' TaskSchedulingModule'."));
            return false;
        }

        return await base.ResumeAsync(requester);
    }
}
