/*
 * Sets up logging as a module. The constructor fixes the module's identity and load metadata.
 * Starting the module builds a service request from the shared context's message factory, starts
 * the injected logging service with it, then runs the base start logic and returns that result.
 */
using Autofac;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Module;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Logging;
using Sytetor.Backup.Desktop.Interoperability.Domains.Logging.Service;
using System;
using System.Threading.Tasks;

namespace Sytetor.Backup.Desktop.Logging;

public class LoggingModule : ModuleBase<ICommonContext>, ILoggingModule
{
    private readonly ILoggingService _loggingService;

    public LoggingModule(ILifetimeScope lifetimeScope, ILoggingService loggingService) : base(lifetimeScope)
    {
        this._loggingService = loggingService;

        #region Initialize Properties

        // Parsed from a constant, so Id is the same in every instance and every run.
        Id = Guid.Parse("{2C4F8A63-0434-47E0-B584-920008619A3C}");
        Name = "Logging Module";
        RequiredLicense = LicenseType.Free;
        Status = ModuleStatus.Loaded;
        Type = ModuleType.Mediator;
        LoadOrder = 0;

        #endregion Initialize Properties
    }

    protected override async Task<Boolean> StartInternalAsync(Object requester)
    {
        var serviceRequest = Context.MessageFactory.CreateServiceRequest(requester);
        // The logging service is awaited before the base start, so it has finished starting by the
        // time base.StartInternalAsync runs.
        await _loggingService.StartAsync(serviceRequest);

        return await base.StartInternalAsync(requester);
    }
}
