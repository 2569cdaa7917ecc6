/*
 * Hosts the version management service as a loadable module. Its one-time initialization empties
 * the runtime temp folder, then makes sure that folder and a Signatures folder under the workspace
 * exist. Start and stop set Status and pass the call on to the injected service. Pause and resume
 * only change Status.
 */
namespace Sytetor.Backup.Desktop.VersionManager
{
    using System;
    using System.IO;
    using System.Threading.Tasks;
    using Autofac;
    using Interoperability.Base.Encapsulation.Module;
    using Interoperability.Base.Repository;
    using Interoperability.Domains.Configuration.Model;
    using Interoperability.Domains.DataAccess.Model;
    using Interoperability.Domains.VersionManagement;
    using Interoperability.Domains.VersionManagement.Context;
    using Interoperability.Domains.VersionManagement.Service;
    using Microsoft.Extensions.Logging;

    public class VersionManagementModule : ModuleBase<IVersionManagementContext>, IVersionManagementModule
    {
        private readonly IVersionManagementService _service;
        /// <summary>
        /// Guarded by _initLock and set before any folder work begins, so initialization runs at
        /// most once. A concurrent or later call returns true right away, even while the first call
        /// is still cleaning up or after it failed.
        /// </summary>
        private bool _isInitialized;
        private readonly object _initLock = new object();

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="lifetimeScope">Lifetime scope.</param>
        /// <param name="service">Version management service.</param>
        /// <param name="uploadTaskRepository">Upload task repository.</param>
        public VersionManagementModule(ILifetimeScope lifetimeScope, IVersionManagementService service, IDataEntityRepository<UploadTask, long> uploadTaskRepository) : base(lifetimeScope)
        {
            this.Id = Guid.Parse("{0DBE2CCB-AF1A-41A1-9B22-BF8197DF6CC8}");
            this.Name = "Version Management Module";
            this.RequiredLicense = LicenseType.Standard;
            this.Status = ModuleStatus.Idle;
            this.LoadOrder = 1;
            _service = service;
        }

        /// <summary>
        /// Initializes the module asynchronously.
        /// </summary>
        /// <param name="requester">The requester object.</param>
        /// <returns>True if initialization succeeded.</returns>
        protected override Task<bool> InitializeInternalAsync(object requester)
        {
            // The lock covers only the check-and-set of the flag. The slow file-system work below
            // runs outside it, so other callers are not blocked.
            lock (_initLock)
            {
                if (_isInitialized)
                {
                    return Task.FromResult(true);
                }

                _isInitialized = true;
            }

            // Deletes the folder's contents but keeps the folder itself: files first, then each
            // subdirectory recursively. The first failing entry aborts the remaining deletions.
            // The error is only logged and initialization continues.
            try
            {
                var tmpFolder = new DirectoryInfo(this.Context.Runtime.TempFolderPath);
                if (tmpFolder.Exists)
                {
                    foreach (var file in tmpFolder.GetFiles())
                    {
                        file.Delete();
                    }

                    foreach (var folder in tmpFolder.GetDirectories())
                    {
                        folder.Delete(true);
                    }
                }
            }
            catch (Exception exception)
            {
                Logger.LogError(exception, "Couldn't empty temp directory");
            }

            try
            {
                // Recreates the temp folder if it was absent from the start or was removed by
                // something else.
                if (!Directory.Exists(this.Context.Runtime.TempFolderPath))
                {
                    Directory.CreateDirectory(this.Context.Runtime.TempFolderPath);
                }

                // Unlike the temp path, this location comes from the static
                // IRuntimeInfo.WorkspacePathS rather than from the module's Context.
                string SignaturesFolderPath = Path.Join(Interoperability.Domains.Common.IRuntimeInfo.WorkspacePathS, "Signatures");

                if (!Directory.Exists(SignaturesFolderPath))
                {
                    Directory.CreateDirectory(SignaturesFolderPath);
                }
            }
            catch (Exception exception)
            {
                Logger.LogError(exception, "Couldn't create temp directory");
            }

            // Reports success even when either try block logged an error, so a failed folder setup
            // shows up only in the log.
            return Task.FromResult(true);
        }

        /// <summary>
        /// Pauses the module asynchronously.
        /// </summary>
        /// <param name="requester">The requester object.</param>
        /// <returns>True if pausing succeeded.</returns>
        public override Task<bool> PauseAsync(object requester)
        {
            // The service is not notified of the pause; only the module's Status changes.
            this.Status = ModuleStatus.Paused;
            return Task.FromResult(true);
        }

        /// <summary>
        /// Resumes the module asynchronously.
        /// </summary>
        /// <param name="requester">The requester object.</param>
        /// <returns>True if resuming succeeded.</returns>
        public override Task<bool> ResumeAsync(object requester)
        {
            this.Status = ModuleStatus.Running;
            return Task.FromResult(true);
        }

        /// <summary>
        /// Starts the module asynchronously.
        /// </summary>
        /// <param name="requester">The requester object.</param>
        /// <returns>True if starting succeeded.</returns>
        public override Task<bool> StartAsync(object requester)
        {
            // Status becomes Running before the service reports its result, so it stays Running
            // even if StartAsync yields false.
            this.Status = ModuleStatus.Running;
            return _service.StartAsync();
        }

        /// <summary>
        /// Stops the module asynchronously.
        /// </summary>
        /// <param name="requester">The requester object.</param>
        /// <returns>True if stopping succeeded.</returns>
        public override Task<bool> StopAsync(object requester)
        {
            // Status is set to Stopped before the service call, whatever StopAsync returns.
            this.Status = ModuleStatus.Stopped;
            return _service.StopAsync();
        }
    }
}
