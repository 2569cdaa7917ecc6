/*
 * Ties the file download and upload services to the module lifecycle. Initialization first cleans
 * up corrupt data through a module data manager that uses the same upload service, and initializes
 * the base only if that cleanup succeeds. Start, stop, pause and resume each build a service
 * request from the requester and send it to the download service, then to the upload service. Each
 * transition runs the base class's version of itself only when both services report true.
 */
using System;
using System.Threading.Tasks;
using Autofac;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Module;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Component;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Services;
using Sytetor.Backup.Desktop.Synchronization.Components;

namespace Sytetor.Backup.Desktop.Synchronization
{
    public class SynchronizationModule : ModuleBase<ISynchronizationContext>, ISynchronizationModule
    {
        private readonly IFileUploadService _fileUploadService;

        private readonly IFileDownloadService _fileDownloadService;

        private readonly IModuleDataManager _moduleDataManager;

        public SynchronizationModule(ILifetimeScope lifetimeScope, IFileUploadService fileUploadService, IFileDownloadService fileDownloadService) :
            base(lifetimeScope)
        {
            // The identifier is parsed from a constant, so every instance of this module reports
            // the same Id.
            Id = Guid.Parse("{A9886008-E3C9-4FF0-B3CD-DCF31B6FE457}");
            Name = "Synchronization Module";
            Type = ModuleType.Business;
            RequiredLicense = LicenseType.None;
            LoadOrder = 0;

            _fileUploadService = fileUploadService;
            _fileDownloadService = fileDownloadService;

            // The data manager is created here with new and gets the upload service instance that
            // this module later starts, stops, pauses and resumes.
            _moduleDataManager = new ModuleDataManager(lifetimeScope, _fileUploadService);
        }

        protected override async Task<bool> InitializeInternalAsync(object requester)
        {
            // A false result from cleanup makes initialization return false without running base
            // initialization.
            bool result = await _moduleDataManager.CleanUpCorruptDataAsync();

            if (result)
            {
                result = await base.InitializeInternalAsync(requester);
            }

            return result;
        }

        protected override async Task<bool> StartInternalAsync(object requester)
        {
            // Each service gets its own request from the message factory, both built from the same
            // requester.
            IServiceResponse<bool> downloadServiceStartResult = await _fileDownloadService.StartAsync(Context.MessageFactory.CreateServiceRequest(requester));
            IServiceResponse<bool> uploadServiceStartResult = await _fileUploadService.StartAsync(Context.MessageFactory.CreateServiceRequest(requester));

            // Both services have already been called when this runs, so one service may have
            // started while the other reported false. In that case the method returns false and
            // the base start does not run.
            bool result = downloadServiceStartResult.Data && uploadServiceStartResult.Data;

            if (result)
            {
                result = await base.StartInternalAsync(requester);
            }

            return result;
        }

        protected override async Task<bool> StopInternalAsync(object requester)
        {
            // Stop uses the same download-then-upload order as start and skips the base stop
            // unless both services return true.
            IServiceResponse<bool> downloadResult = await _fileDownloadService.StopAsync(Context.MessageFactory.CreateServiceRequest(requester));
            IServiceResponse<bool> uploadResult = await _fileUploadService.StopAsync(Context.MessageFactory.CreateServiceRequest(requester));

            bool result = downloadResult.Data && uploadResult.Data;

            if (result)
            {
                result = await base.StopInternalAsync(requester);
            }

            return result;
        }

        protected override async Task<bool> PauseInternalAsync(object requester)
        {
            // Pause calls both services before the check, even when the download pause reports
            // false.
            IServiceResponse<bool> downloadResult = await _fileDownloadService.PauseAsync(Context.MessageFactory.CreateServiceRequest(requester));
            IServiceResponse<bool> uploadResult = await _fileUploadService.PauseAsync(Context.MessageFactory.CreateServiceRequest(requester));

            bool result = downloadResult.Data && uploadResult.Data;

            if (result)
            {
                result = await base.PauseInternalAsync(requester);
            }

            return result;
        }

        protected override async Task<bool> ResumeInternalAsync(object requester)
        {
            // Resume follows the same rule: the base resume runs only when both services return
            // true.
            IServiceResponse<bool> downloadResult = await _fileDownloadService.ResumeAsync(Context.MessageFactory.CreateServiceRequest(requester));
            IServiceResponse<bool> uploadResult = await _fileUploadService.ResumeAsync(Context.MessageFactory.CreateServiceRequest(requester));

            bool result = downloadResult.Data && uploadResult.Data;

            if (result)
            {
                result = await base.ResumeInternalAsync(requester);
            }

            return result;
        }
    }
}
