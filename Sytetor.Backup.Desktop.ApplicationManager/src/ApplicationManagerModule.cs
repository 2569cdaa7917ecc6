/*
 * Runs the application's core lifecycle: it registers management task handlers, then brings up the
 * logging, initialization, runtime and management services in a fixed order and shuts them down.
 * Initialization registers five handlers with the management service and points the central logger
 * at the runtime service's logger. Start reports application status through the status manager and
 * retries initialization once a minute until it succeeds. It then starts the runtime and
 * management services and sets the central logger again. Pause is a full stop, and resume goes
 * back through the public StartAsync.
 */
using System.Reflection;
using Autofac;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.ApplicationManager.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Module;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Logging;
using Sytetor.Backup.Desktop.Interoperability.Extensions;

namespace Sytetor.Backup.Desktop.ApplicationManager;

public class ApplicationManagerModule :
    ModuleBase<IApplicationManagerContext>,
    IApplicationManagerModule
{
    private readonly IInitializationService _initializationService;
    private readonly IRuntimeService _runtimeService;
    private readonly IManagementService _managementService;
    private readonly ILoggingModule _loggingModule;

    private readonly IStatusManager _statusManager;

    private readonly ApplicationManagementTaskHandler _applicationManagementTaskHandler;
    private readonly FullSyncResetTaskHandler _fullSyncResetTaskHandler;
    private readonly MaintenanceSyncTaskHandler _maintenanceSyncTaskHandler;
    private readonly LocalWorkspacePullTaskHandler _localWorkspacePullTaskHandler;
    private readonly PerformanceProfilingTaskHandler _performanceProfilingTaskHandler;

    private Task? _diagnosticsTask;

    public ApplicationManagerModule(
        ILifetimeScope lifetimeScope,
        IInitializationService initializationService,
        IRuntimeService runtimeService,
        IManagementService managementService,
        ILoggingModule loggingModule,
        IStatusManager statusManager,
        ApplicationManagementTaskHandler applicationManagementTaskHandler,
        FullSyncResetTaskHandler fullSyncResetTaskHandler,
        MaintenanceSyncTaskHandler maintenanceSyncTaskHandler,
        LocalWorkspacePullTaskHandler localWorkspacePullTaskHandler,
        PerformanceProfilingTaskHandler performanceProfilingTaskHandler) : base(lifetimeScope)
    {
        // Status starts at Idle, which both StopInternalAsync and PauseInternalAsync treat as
        // having nothing to shut down.
        Id = Guid.Parse("{0580A8D9-3870-403D-A227-BBE133EC263F}");
        Name = "Application Manager Module";
        RequiredLicense = LicenseType.None;
        Status = ModuleStatus.Idle;
        Type = ModuleType.Core;
        LoadOrder = 0;

        _initializationService = initializationService;
        _runtimeService = runtimeService;
        _managementService = managementService;
        _loggingModule = loggingModule;

        _statusManager = statusManager;

        _applicationManagementTaskHandler = applicationManagementTaskHandler;
        _fullSyncResetTaskHandler = fullSyncResetTaskHandler;
        _maintenanceSyncTaskHandler = maintenanceSyncTaskHandler;
        _localWorkspacePullTaskHandler = localWorkspacePullTaskHandler;
        _performanceProfilingTaskHandler = performanceProfilingTaskHandler;
    }

    protected override async Task<bool> InitializeInternalAsync(object requester)
    {
        // One request is created with the first handler as its payload. Each later registration
        // passes the same request through Reuse with the next handler, so every handler shares the
        // same requester.
        var registerManagementTaskHandlerRequest = Context.MessageFactory.CreateServiceRequest(
            this,
            _applicationManagementTaskHandler);

        await _managementService.RegisterManagementTaskHandlerAsync(registerManagementTaskHandlerRequest);

        (await _managementService.RegisterManagementTaskHandlerAsync(
                registerManagementTaskHandlerRequest.Reuse(_fullSyncResetTaskHandler)))
            .ThrowIfFailedOrNot(true, $"Failed to register '{_fullSyncResetTaskHandler.Name}'!");

        (await _managementService.RegisterManagementTaskHandlerAsync(
                registerManagementTaskHandlerRequest.Reuse(_maintenanceSyncTaskHandler)))
            .ThrowIfFailedOrNot(true, $"Failed to register '{_maintenanceSyncTaskHandler.Name}'!");

        (await _managementService.RegisterManagementTaskHandlerAsync(
                registerManagementTaskHandlerRequest.Reuse(_localWorkspacePullTaskHandler)))
            .ThrowIfFailedOrNot(true, $"Failed to register '{_localWorkspacePullTaskHandler.Name}'!");

        (await _managementService.RegisterManagementTaskHandlerAsync(
                registerManagementTaskHandlerRequest.Reuse(_performanceProfilingTaskHandler)))
            .ThrowIfFailedOrNot(true, $"Failed to register '{_performanceProfilingTaskHandler.Name}'!");

        // The central logger is taken from the runtime service here, before it has started.
        // StartInternalAsync sets it again once the runtime service is running.
        Context.Runtime.SetCentralLogger(_runtimeService.Logger);

        // The base implementation finishes initialization, and its result becomes this method's
        // result.
        return await base.InitializeInternalAsync(requester);
    }

    /// <summary>
    /// If the module is Initialized and the runtime service already reports Running, this returns
    /// true without reporting any status or calling any service.
    /// </summary>
    protected override async Task<bool> StartInternalAsync(object requester)
    {
        //We also check the status of the Runtime Service to avoid starting it when it's already running.
        //If it's not running (e.g. it is at unexpected status), we will start it.
        if (Status == ModuleStatus.Initialized && _runtimeService.Status == ComponentStatus.Running)
            return true;

        //Create the request that we will be using for functional dependency services (Runtime, Management, and considering the future)
        var request = Context.MessageFactory.CreateServiceRequest(requester, InitializationContext.Operation);

        // The status message is built by the runtime service's own context factory, reached by
        // casting it to IComponent<IApplicationManagerContext>. If the runtime service does not
        // implement that interface, the cast throws InvalidCastException.
        var changeRequest =
            ((IComponent<IApplicationManagerContext>)_runtimeService).Context.MessageFactory
            .CreateApplicationStatusChangeRequestMessage(
                this,
                ApplicationStatus.Running,
                ApplicationStatusMode.Determined,
                "App is getting up", true, false);
        // Running is reported before logging or initialization has started.
        await _statusManager.SetApplicationStatusAsync(changeRequest);

        // The logging module is started with the same request before the initialization service is
        // called.
        await _loggingModule.StartAsync(request);

        var initResult = await _initializationService.InitializeAsync(request);
        // The loop has no retry limit and exits only when the call succeeds and its data is true.
        // For example, two failures and then a success give two InitializationFailed reports,
        // about two minutes of waiting, and then the Initialized report below.
        while (!initResult.IsSuccessful || !initResult.Data)
        {
            // Reusing the one message means each report only changes NewStatus. The mode stays
            // Determined and the text stays "App is getting up".
            changeRequest.NewStatus = ApplicationStatus.InitializationFailed;
            await _statusManager.SetApplicationStatusAsync(changeRequest);
            await Task.Delay(TimeSpan.FromMinutes(1));

            initResult = await _initializationService.InitializeAsync(request);
        }

        initResult.ThrowIfFailedOrNot(true, "Initialization Service failed!");

        // The same message object is reused, so only NewStatus changes from the earlier reports.
        changeRequest.NewStatus = ApplicationStatus.Initialized;
        await _statusManager.SetApplicationStatusAsync(changeRequest);

        (await _runtimeService.StartAsync(request))
            .ThrowIfFailedOrNot(true, "Runtime Service couldn't start!");

        (await _managementService.StartAsync(request))
            .ThrowIfFailedOrNot(true, "Management Service couldn't start!");

        // The runtime service has now started, so the central logger is set from its logger once
        // more.
        Context.Runtime.SetCentralLogger(_runtimeService.Logger);

        return true;
    }

    /// <summary>
    /// Services are stopped in the order they were started: runtime first, then management. The
    /// first one that fails throws, and the second is then not stopped.
    /// </summary>
    protected override async Task<bool> StopInternalAsync(object requester)
    {
        // Stopped or Idle returns true at once, so a repeated stop, or a stop before any start,
        // succeeds without calling either service.
        if (Status is ModuleStatus.Stopped or ModuleStatus.Idle)
            return true;

        //Create the request that we will be using for functional dependency services (Runtime, Management, and considering the future)
        var request = Context.MessageFactory.CreateServiceRequest(requester);

        (await _runtimeService.StopAsync(request))
            .ThrowIfFailedOrNot(true, "Runtime Service couldn't stop!");

        (await _managementService.StopAsync(request))
            .ThrowIfFailedOrNot(true, "Diagnostics Service couldn't stop!");

        return true;
    }

    protected override async Task<bool> PauseInternalAsync(object requester)
    {
        //If a module is stopped, paused or uninitialized, we don't need to do anything
        if (Status is ModuleStatus.Paused or ModuleStatus.Stopped or ModuleStatus.Idle)
            return true;

        // Pausing does the same work as stopping, so a paused module has both services stopped.
        // Resume must therefore run the whole start sequence again.
        return await StopInternalAsync(requester);
    }

    protected override async Task<bool> ResumeInternalAsync(object requester)
    {
        // This calls the public StartAsync rather than StartInternalAsync, so resuming goes back
        // through the base class's start path.
        if (Status is ModuleStatus.Paused or ModuleStatus.Stopped)
            return await StartAsync(requester);

        // Any other status, such as Running, Initialized or Idle, only logs a warning and returns
        // false.
        Logger.LogWarning("Module {Name} requested to resume from a wrong status! Current: '{Status}', Requested: 'Resume'.",
            nameof(ApplicationManagerModule), Status);
        return false;
    }
}
