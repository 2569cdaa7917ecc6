/*
 * Handles remote management tasks that restart the application or its Windows service. CanHandle
 * accepts only the Application subject with the Restart or ServiceRestart action.
 * HandleInternalAsync first reports to the server through the management task API client, and it
 * acts only if that report succeeds. A restart ends the process after a short delay. A service
 * restart launches an external utility found under the runtime's execution path.
 */
using Autofac;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Component.Management;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.RemoteManagement;

namespace Sytetor.Backup.Desktop.ApplicationManager.Component;

public class ApplicationManagementTaskHandler : ManagementTaskHandlerBase<IApplicationManagerContext>
{
    private readonly IManagementTaskApiClient _managementTaskApiClient;
    private readonly IRuntimeService _runtimeService;

    public ApplicationManagementTaskHandler(ILifetimeScope lifetimeScope,
        IManagementTaskApiClient managementTaskApiClient, IRuntimeService runtimeService) : base(lifetimeScope)
    {
        Name = "Application Management Tasks Handler";
        _managementTaskApiClient = managementTaskApiClient;
        _runtimeService = runtimeService;
    }

    public override bool CanHandle(ManagementTaskSubject managementTaskSubject, ManagementTaskAction managementTaskAction)
    {
        return managementTaskSubject ==
               ManagementTaskSubject.Application &&
               managementTaskAction is ManagementTaskAction.Restart or ManagementTaskAction.ServiceRestart;
    }

    protected override async Task<bool> HandleInternalAsync(ManagementTaskRequest request, CancellationToken cancellationToken)
    {
        if (request.TaskAction == ManagementTaskAction.Restart)
        {
            // The report must happen before the restart, because once the process exits nothing
            // more can be sent for this request.
            var reported = await _managementTaskApiClient.ReportRestartTaskHandlingAsync(request.Id);

            if (reported)
            {
                Logger.LogWarning("The app is being restarted due a remote management request. Request date: {RequestDate}",
                    request.RequestDate);
                // Waits 3000 ms before exiting; if the token is cancelled during the wait,
                // Task.Delay throws and the process is not ended.
                await Task.Delay(3000, cancellationToken);
                Environment.Exit(1);
            }
        }
        else if (request.TaskAction == ManagementTaskAction.ServiceRestart)
        {
            var reported = await _managementTaskApiClient.ReportServiceRestartTaskHandlingAsync(request.Id);

            if (reported)
            {
                Logger.LogInformation("Initiating windows service restart..");
                // The utility path is built from the runtime execution path plus the
                // ExternalLibraries folder and the executable name.
                var path = Path.Join(Context.Runtime.ExecutionPath, "ExternalLibraries",
                    "Sytetor.Backup.Desktop.WindowsUtilities.exe");

                // The argument joins the -reservice: prefix with the configured normalized product
                // name.
                Context.Runtime.ExecuteProcess(path, "-reservice:" + Context.Runtime.Configuration.ProductNameNormalized, true);
            }
        }

        // Returns true in every case, even when the report failed and no action was taken.
        return true;
    }
}
