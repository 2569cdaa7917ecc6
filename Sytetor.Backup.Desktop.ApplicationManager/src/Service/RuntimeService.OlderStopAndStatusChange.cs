/*
 * Shuts the application down by stopping every registered component except this service, then
 * persists client policy, and exposes a user interface lock check against the configured password.
 * The stop path runs from the status change through the wrapped stop to the component loop, and
 * each stage checks the previous stage's result before going on.
 */
#region Using

using System;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using AutoMapper;
using Autofac;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component.Utility;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using Task = System.Threading.Tasks.Task;

#endregion

namespace Sytetor.Backup.Desktop.ApplicationManager.Service
{
    public partial class RuntimeService : ServiceBase<IApplicationManagerContext>, IRuntimeService
    {
        #region IRuntimeService Members

        public async Task<IServiceResponse<bool>> StopApplicationAsync(IServiceRequest<ApplicationStopRequest> request)
        {
            // The save runs only after the component stop has been ensured.
            return await TryServiceResponseAsync(async () =>
            {
                //?.Stop App.Service
                (await TryStopApplicationAsync(request.Reuse(new ApplicationStopRequest(ApplicationStatus.Pausing)))).Ensure();

                //?.Save
                (await ClientPolicyManager.SaveAsync()).Ensure();

                return true;
            });
        }

        public async Task<bool> ChangeApplicationStatus(IServiceRequest request)
        {
            // The stop request built here is passed in, but StopApplicationAsync builds its own
            // Pausing request for the inner stop.
            var result = await StopApplicationAsync(request.Reuse(new ApplicationStopRequest(ApplicationStatus.Idle)));

            // Turns a false or failed stop result into an exception carrying this message.
            result.Data.ThrowIfNot(true, "Couldn't change application status!");

            return true;
        }


        public async Task<IServiceResponse<bool>> TryChangeApplicationUserInterfacePassword(IServiceRequest<string> request)
        {
            return await TryServiceResponse(() =>
            {
                // The lock is set whenever the supplied text differs from the configured password.
                // For example, "abc" against "abc" unlocks, and anything else locks.
                Context.Runtime.IsUserInterfaceLocked =
                    request.Data != Context.Configuration.AccountPolicy.UserInterfacePassword;

                // True means the interface is still locked, so a wrong password reports true.
                return Context.Runtime.IsUserInterfaceLocked;
            }).AsTaskResult();
        }

        public async Task<IServiceResponse<bool>> TryStopApplicationAsync(IServiceRequest request)
        {
            return await TryServiceResponseAsync(async () =>
            {
                //?.Release component resources
                foreach (var component in Context.ComponentStore.Where(component => component != this))
                    (await component.StopAsync()).ThrowIfNot(true);

                // Clearing happens only after every stop succeeded, because a throw above leaves
                // the store untouched.
                Context.ComponentStore.Clear();

                return true;
            });
        }

        #endregion
    }
}
