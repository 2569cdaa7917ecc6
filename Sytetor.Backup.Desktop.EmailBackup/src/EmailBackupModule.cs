/*
 * Wraps an email backup service as a module: the constructor fixes the module's identity, required
 * license and starting status from the runtime platform. Each lifecycle transition sends the
 * service a request built from the requester before handing over to the base class. Pause and
 * resume reuse stop and start, so they reach the service the same way.
 */
using Autofac;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Module;
using Sytetor.Backup.Desktop.Interoperability.Domains.EmailBackup;
using Sytetor.Backup.Desktop.Interoperability.Domains.EmailBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.EmailBackup.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
namespace Sytetor.Backup.Desktop.EmailBackup;


public class EmailBackupModule :ModuleBase<IEmailBackupContext>,IEmailBackupModule
{
    private readonly IEmailBackupService _emailBackupService;
    public EmailBackupModule(ILifetimeScope lifetimeScope,IEmailBackupService emailBackupService) : base(lifetimeScope)
    {
        // The identity is a fixed GUID, so every instance of this module reports the same Id.
        Id = Guid.Parse("{08CC92BB-143A-4DA4-BD56-0C6612A2504F}");
        Name = "Email Backup Module";
        RequiredLicense = LicenseType.Professional;
        _emailBackupService = emailBackupService;
        // On a platform that is none of the desktop systems the module is marked as not requirable instead of idle.
        if(Context.Runtime.CurrentPlatform == Platform.Other )
            Status = ModuleStatus.DisabledByRuntime;
        else
        {
            Status = ModuleStatus.Idle;
        }
       
    }
    protected override async Task<bool> StartInternalAsync(object requester)
    {
        var message =  Context.MessageFactory.CreateServiceRequest(requester);
        // The service result is checked before the base start runs, so when the check throws, the
        // base transition is never reached.
        var response =(await _emailBackupService.StartAsync(message)).ThrowIfFailedOrNot(true, "Invalid response!");
        return await base.StartInternalAsync(requester);
    }

    protected override async Task<bool> StopInternalAsync(object requester)
    {
        var message =  Context.MessageFactory.CreateServiceRequest(requester);
        var response =(await _emailBackupService.StopAsync(message)).ThrowIfFailedOrNot(true, "Invalid response!");
        return await base.StopInternalAsync(requester);
    }

    protected override async Task<bool> PauseInternalAsync(object requester)
    {
        // Pausing fully stops the service; no distinct paused request is sent to it.
        return await StopInternalAsync(requester);
    }

    protected override async Task<bool> ResumeInternalAsync(object requester)
    {
        return await StartInternalAsync(requester);
    }
}
