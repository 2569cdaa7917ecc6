using System;
using System.Threading.Tasks;
using Autofac;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Module;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Installation;
using Sytetor.Backup.Desktop.Interoperability.Domains.Installation.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Installation.Service;
using Sytetor.Backup.Desktop.Interoperability.Extensions;

namespace Sytetor.Backup.Desktop.InstallationManager
{
    public class InstallationModule : ModuleBase<IInstallationContext>, IInstallationModule
    {
        private IInstallationService _installationService;

        public InstallationModule(ILifetimeScope lifetimeScope, IInstallationService installationService) : base(lifetimeScope)
        {
            // The Id is fixed, so every instance of this module registers with the same identity.
            Id = Guid.Parse("{3EA709B9-181D-4761-900B-69C287D2020C}");
            Name = "Installation Module";
            // Only the free licence tier is needed, so this module is available to every licence
            // level.
            RequiredLicense = LicenseType.None;
            Status = ModuleStatus.Idle;
            _installationService = installationService;
        }

        /// <summary>
        /// Initializes the encapsulated <see cref="InstallationModule"/>.
        /// It does not require any special initialization so it starts with all of its encapsulated, <see cref="ModuleBase{TContext}"/> and <see cref="ComponentBase{TContext}"/> properties and <see cref="InstallationModule"/> services.
        /// </summary>
        /// <param name="requester"><see cref="IRequester"/> that requests to initialize this component.</param>
        /// <returns>Task of <see cref="bool"/> that returns true if the component is initialized.</returns>
        protected override async Task<bool> InitializeInternalAsync(object requester)
        {
            // Already running with the service initialized means there is nothing to do, so a
            // repeated initialize request never starts the installation service a second time.
            if (Status == ModuleStatus.Running && _installationService.Status == ComponentStatus.Running)
                return true;

            // The start request carries the original requester. A start that fails, or returns
            // anything but true, throws instead of returning false.
            IServiceRequest initializeInstallationService = Context.MessageFactory.CreateServiceRequest(requester);
            (await _installationService.StartAsync(initializeInstallationService)).ThrowIfFailedOrNot(true, "Installation Service couldn't start!");

            return true;
        }
        /// <summary>
        /// Stops the encapsulated <see cref="InstallationModule"/>.
        /// </summary>
        /// <param name="requester"><see cref="IRequester"/> that requests to stop this component.</param>
        /// <returns>Task of <see cref="bool"/> that returns true if the component is stopped.</returns>
        protected override async Task<bool> StopInternalAsync(object requester)
        {
            // A module that was never started (FRESH) or is already STOPPED has no running service
            // to stop, so this returns success without sending a stop request.
            if (Status == ModuleStatus.Stopped || Status == ModuleStatus.Idle)
                return true;

            // The stop request carries the original requester, so the installation service sees
            // who asked for the stop, the same way it does on start.
            IServiceRequest stopInstallationService = Context.MessageFactory.CreateServiceRequest(requester);
            (await _installationService.StopAsync(stopInstallationService)).ThrowIfFailedOrNot(true, "Installation Service couldn't stop!");

            return true;
        }
    }
}
