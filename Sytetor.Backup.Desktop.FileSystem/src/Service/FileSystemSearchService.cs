using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using Sytetor.Backup.Desktop.FileSystem.Component.FileSystemSearcher;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Service;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using Autofac;
using Microsoft.Extensions.Logging;

namespace Sytetor.Backup.Desktop.FileSystem.Service
{
    public class FileSystemSearchService : ServiceBase<IFileSystemContext>, IFileSystemSearchService
    {
        #region Member Variables
        
        // An actual FileSystemSearchProvider instance will probably be initialized for once
        // Therefore there is a floating type.
        private readonly IFileSystemSearchProvider? _preferredFileSystemSearchProvider; 
        
        private readonly IFileSystemSearchProvider _fileSystemSearchProvider;
        private readonly IFileSystemDiscoveryService _fileSystemDiscoveryService;

        #endregion

        #region Constructors

        public FileSystemSearchService(
            ILifetimeScope lifetimeScope, 
            IFileSystemSearchProvider fileSystemSearchProvider,
            IFileSystemDiscoveryService fileSystemDiscoveryService) : base(lifetimeScope)
        {
            try
            {
                // Type.GetType yields null for a missing or unresolvable name, and Resolve then
                // throws. The "as" cast gives null when the resolved service is not a search
                // provider. Either way the preferred provider stays null, and the injected
                // provider is used.
                _preferredFileSystemSearchProvider =
                    lifetimeScope.Resolve(Type.GetType(Context.Runtime.Configuration.PreferredFileSystemSearchProvider)) as IFileSystemSearchProvider;
            }
            catch
            {
                // Just any thrown exception means that the preferred file system service is either not configured correctly
                // Or has no FileSystemSearchProvider implementation
            }

            _fileSystemSearchProvider = fileSystemSearchProvider;
            _fileSystemDiscoveryService = fileSystemDiscoveryService;
        }

        #endregion

        #region IFileSystemSearchService

        public async Task<IServiceResponse<IEnumerable<Interoperability.Domains.DataAccess.Model.File>>> SearchAsync(
            IServiceRequest<IFileSystemSearchRequestData> request)
        {
            // A resolved preferred provider always wins over the request flags. Otherwise the
            // injected provider is chosen.
            var searchProvider = _preferredFileSystemSearchProvider ?? (request.Data.UseMftSearchIfPossible && Context.Runtime.CurrentPlatform == Platform.Windows
                ? _fileSystemSearchProvider : _fileSystemSearchProvider);
            // Leading spaces, asterisks and dots are stripped and one dot is put back, so "
            // *.txt", "txt" and "..jpg" become ".txt", ".txt" and ".jpg".
            var extensions = request.Data.FileExtensions.Select(extension => "." + extension.TrimStart(' ', '*', '.')).ToArray(); 

            // Stays null when the injected provider itself fails, since it has nothing to fall
            // back to. Discovery then runs with no locations.
            IEnumerable<string>? foundLocations = null; 

            // If the preferred search provider throws an exception, this means that searching cannot be accomplished reliably
            // Because the preferred search provider will be operated in the highest priority.
            try
            {
                // The null argument is passed through unchanged to the provider.
                foundLocations = await searchProvider.FindFilesByExtensionAsync(extensions, null, request.CancellationToken);
            }
            catch (Exception exception)
            {
                // The failure is logged for either provider before any fallback is attempted.
                Logger.LogError(exception, $"Search using {searchProvider.GetType().FullName!} failed!");

                // Fallback runs only when the failing provider was the preferred one. Retrying the
                // injected provider after its own failure would fail the same way.
                if (searchProvider != _fileSystemSearchProvider)
                {
                    foundLocations = await _fileSystemSearchProvider.FindFilesByExtensionAsync(extensions, null,
                        request.CancellationToken);
                }
            }
            
            // Create a physically searched discovery response
            var discoveryServiceResponse = await _fileSystemDiscoveryService.GetFileSystemEntriesAsync(
                request.Reuse(foundLocations?.ToArray() ?? Array.Empty<string>())
            );
            // A response with null data is treated as an empty list, so the result is never null.
            var managedDiscoveredFiles = (discoveryServiceResponse.Data ?? Array.Empty<Interoperability.Domains.DataAccess.Model.ManagedFileSystemEntry>()).ToList();
            // Only the files are returned; a folder among the found locations is left out.
            var resultFiles = managedDiscoveredFiles.OfType<Interoperability.Domains.DataAccess.Model.File>();
            
            // Since search services simply searches all files in the desired locations, this method only returns MANAGED files.
            // Therefore, all files that are physically existent but not managed cannot be seen here!
            return Context.MessageFactory.CreateServiceResponse(this, resultFiles);
        }        

        #endregion
    }
}
