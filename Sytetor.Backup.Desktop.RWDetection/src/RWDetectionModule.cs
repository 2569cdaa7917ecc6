/*
 * Exposes a ransomware-detection service as a licensed module: the constructor fixes its identity,
 * name, required license and initial status, and the start and stop methods forward each call to
 * the service through a request built from the module's context.
 */
using Autofac;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Module;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.RWDetection;
using Sytetor.Backup.Desktop.Interoperability.Domains.RWDetection.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.RWDetection.Service;
using System;
using System.Threading.Tasks;

namespace Sytetor.Backup.Desktop.RWDetection
{
    public class RWDetectionModule : ModuleBase<IRWDetectionServiceContext>, IRWDetectionModule
    {
        private readonly IRWDetectionService _service;

        public RWDetectionModule(
            ILifetimeScope scope,
            IRWDetectionService service) : base(scope)
        {
            // A constant GUID, so the module has the same identity on every run.
            Id = Guid.Parse("{4EAC5170-0275-4F51-9E75-AF14B4D8A2AD}");
            Name = "Ransomware Detection Module";
            RequiredLicense = LicenseType.Professional;
            // Initial state; nothing in this class sets Status after this.
            Status = ModuleStatus.Stopped;

            _service = service;
        }

        public override async Task<bool> StartAsync(object? requester)
        {
            // The requester, which may be null, goes to the context's message factory; the method
            // returns only the Data flag of the service's response.
            return (await _service.StartAsync(Context.MessageFactory.CreateServiceRequest(requester))).Data;
        }

        public override async Task<bool> StopAsync(object? requester)
        {
            return (await _service.StopAsync(Context.MessageFactory.CreateServiceRequest(requester))).Data;
        }
    }
}
