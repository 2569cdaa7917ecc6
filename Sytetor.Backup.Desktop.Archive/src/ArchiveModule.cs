/*
 * Adapts an archive service to the module lifecycle: each of the four calls awaits the service's
 * start or stop, records the matching module status and returns the response's Data flag. The
 * requester argument is not used. If the awaited call throws, the status stays as it was.
 */
#region Directives

using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Module;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Archive;
using Sytetor.Backup.Desktop.Interoperability.Domains.Archive.Contexts;
using Sytetor.Backup.Desktop.Interoperability.Domains.Archive.Services;
using Autofac;
using Microsoft.Extensions.Logging;
using System;
using System.Threading.Tasks;

#endregion Directives

namespace Sytetor.Backup.Desktop.Archive
{
    public class ArchiveModule : ModuleBase<IArchiveContext>, IArchiveModule
    {
        private readonly IArchiveService _archiveService;

        public ArchiveModule
            (ILifetimeScope lifetimeScope,
             IArchiveService archiveService) : base(lifetimeScope)
        {
            _archiveService = archiveService;

            // A constant GUID, so the module keeps the same identity on every run.
            Id = Guid.Parse("{9E6AFB45-0EFB-4A23-BA75-1D13C28FD556}");
            Name = "Archive Module";

            RequiredLicense = Interoperability.Domains.Configuration.Model.LicenseType.None;
        }

        public override async Task<bool> StartAsync(object requester)
        {
            var serviceResponse = await _archiveService.StartAsync();

            // Set even when Data is false, so Running means the call finished, not that it
            // succeeded.
            Status = ModuleStatus.Running;

            return serviceResponse.Data;
        }

        public override async Task<bool> StopAsync(object requester)
        {
            var serviceResponse = await _archiveService.StopAsync();

            Status = ModuleStatus.Stopped;

            return serviceResponse.Data;
        }

        public override async Task<bool> PauseAsync(object requester)
        {
            // Pausing does the same service work as stopping; only the Paused status below tells
            // them apart.
            var serviceResponse = await _archiveService.StopAsync();

            Status = ModuleStatus.Paused;

            return serviceResponse.Data;
        }

        public override async Task<bool> ResumeAsync(object requester)
        {
            // Resuming is a plain start of the service, matching how pausing stopped it.
            var serviceResponse = await _archiveService.StartAsync();

            Status = ModuleStatus.Running;

            return serviceResponse.Data;
        }
    }
}
