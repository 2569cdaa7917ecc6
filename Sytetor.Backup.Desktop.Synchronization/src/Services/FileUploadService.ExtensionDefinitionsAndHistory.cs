/*
 * Keeps a set of file extensions reported by the ransomware detection service and builds the
 * upload history view. The history puts unfinished, non-cancelled upload tasks first, ordered by
 * rising progress, followed by stored sync history in reverse of its stored order, leaving out
 * files that are still uploading.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.ExceptionHandling;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Services;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.CloudOperations;
namespace Sytetor.Backup.Desktop.Synchronization.Services
{
    /// <summary>
    /// File upload service.
    /// </summary>
    public partial class FileUploadService : ServiceBase<ISynchronizationServiceContext>, IFileUploadService, IExceptionInspector<UploadTask>
    {
        #region Methods

        private async Task LoadRansomWareExtensionDefinitionsAsync()
        {
            // Initialised only when unset, so a failed refresh keeps the previous extensions.
            if (_rwDetectedExtensions == null)
                _rwDetectedExtensions = new HashSet<string>();

            try
            {
                IServiceResponse<IEnumerable<string>> response = await _rwDetectionService.GetDetectedExtensionsAsync(Context.MessageFactory.CreateServiceRequest(this));
                // A failed or null response throws here and is caught below, leaving the current
                // set in place.
                response.ThrowIfFailedOrNull("Invalid response!");

                // Replaces the whole set, so extensions no longer reported drop out and duplicate
                // entries collapse into one.
                _rwDetectedExtensions = response.Data.ToHashSet();
            }
            catch (Exception ex)
            {
                // The failure is logged but not rethrown, so callers carry on with the current set.
                Logger.LogError(ex, "Unable to refresh Ransomware Extensions Definitions!");
            }
        }

        /// <summary>
        /// Refreshes to History of the File Upload Service.
        /// </summary>
        /// <returns>Service Response</returns>
        public async Task<IServiceResponse<IEnumerable<SynchronizationInfo>>> RefreshHistoryAwait()
        {
            List<UploadTask> currentlyUploading = (await _uploadTaskRepositoryFactory.ScopeAsync(async repository =>
            {
                // A progress of 1 means finished, so only partial tasks are kept; a cancelled task
                // at 0.4 is still excluded.
                return (await repository.QueryLazyAsync(x => x.Progress < 1 && x.Status != FileTransferStatus.Cancelled)).ToList();
            })).ToList();

            // These file ids hide history entries for the same file, so a file being uploaded
            // appears only once.
            HashSet<long> currentlyUploadingFileIds = currentlyUploading.Select(currentUpload => currentUpload.FileId).ToHashSet();

            IEnumerable<SynchronizationInfo> combined = currentlyUploading
                .Select(Context.ObjectFactory.CreateSynchronizationInfo)
                .OrderBy(x => x.Progress)
                .Union(_syncHistory.AsEnumerable().Reverse().Where(x => !currentlyUploadingFileIds.Contains(x.FileId)));

            // The list is built here, so the response holds a fixed snapshot instead of re-reading
            // the history later.
            return Context.MessageFactory.CreateServiceResponse<IEnumerable<SynchronizationInfo>>(
                this,
                combined.ToList()
                );
        }

        #endregion
    }
}
