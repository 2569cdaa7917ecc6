/*
 * Runs the communication system module's startup: it fixes the module's identity and load order,
 * then initializes through the communication service and token manager. During an installation,
 * initialization clears the stored token with a re-login message and returns the clear result's
 * Data, without starting the service. Otherwise it starts the service, ensures a token, and only
 * then runs the base module initialization.
 */
using System;
using System.Threading.Tasks;
using Autofac;
using Sytetor.Backup.Desktop.Communication.Component.TokenManager;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Module;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;
using Sytetor.Backup.Desktop.Interoperability.Extensions;

namespace Sytetor.Backup.Desktop.Communication
{
    public class CommunicationModule : ModuleBase<ICommunicationContext>,
        ICommunicationModule
    {
        private readonly ITokenManager _tokenManager;
        private readonly ICommunicationService _communicationService;

        public CommunicationModule(
            ILifetimeScope lifetimeScope,
            ITokenManager tokenManager,
            ICommunicationService communicationService) : base(lifetimeScope)
        {
            // The identity is parsed from a constant, so every instance reports the same Id.
            Id = Guid.Parse("{34A63DFF-F4BD-48C3-ADB7-9ACC4954E0D5}");
            Name = "Communication Module";
            RequiredLicense = LicenseType.None;
            Status = ModuleStatus.Idle;
            Type = ModuleType.System;
            LoadOrder = 3;

            _tokenManager = tokenManager;
            _communicationService = communicationService;
        }

        protected override async Task<bool> InitializeInternalAsync(object requester)
        {
            // The result comes from the service's Data, not a fixed true, so a clear that reports
            // false leaves the module uninitialized.
            if (Context.Runtime.InstallationStatus == InstallationStatus.InstallationInProgress)
            {
                var response = await _communicationService.ClearTokenAsync(Context.MessageFactory.CreateServiceRequest<string>(this, "Re-login is required to perform an installation."));
                response.ThrowIfFailed("Invalid response!");

                return response.Data;
            }

            // The steps are chained: the token is checked only after the service starts, and base
            // initialization runs only once a token is ensured. A failed step at any point falls
            // through to false without undoing the earlier steps.
            if ((await _communicationService.StartAsync(Context.MessageFactory.CreateServiceRequest(this))).IsSuccessful)
            {
                if (await _tokenManager.EnsureTokenAsync()
                    && await base.InitializeInternalAsync(requester))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
