/*
 * Talks to two backup service endpoints for ransomware protection. One client, set to the
 * "file_extensions" path, supplies known safe extensions, while the base ApiClient fetches
 * detected extensions and posts suspicious extensions, detections and removals. Both extension
 * lists are normalized to a lowercase, dot-prefixed form before they are returned. The report
 * methods turn the server's reply into a boolean that is true when a non-null object comes back.
 */
using Autofac;
using AutoMapper;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Context;
using Sytetor.Backup.Desktop.Communication.Component.ApiClient;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model.CommunicationModule;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Ransomware;
using Sytetor.Backup.Desktop.Interoperability.Extensions;

namespace Sytetor.Backup.Desktop.Communication.ApiClients;
public class RansomWareApiClient : ApiClientBase, IRansomWareApiClient
{
    private readonly IApiClient _apiClient;
    private readonly IApiClient _apiClientToFileExtensions;
    private readonly IMapper _mapper;
    /// <summary>
    /// Both injected clients get the backup base address but different service paths; only the
    /// first is also handed to the base class with the FileApiServiceUri selector.
    /// </summary>
    public RansomWareApiClient(ILifetimeScope lifetimeScope, IApiClient apiClient, IApiClient apiClientToFileExtensions, IMapper mapper) : base(lifetimeScope, apiClient, config => config.FileApiServiceUri)
    {
        _apiClient = apiClient;
        _apiClient.BaseAddress = Constants.BackupBaseAddress;
        _apiClient.ServiceUri = "ransomwareExtensions";

        _apiClientToFileExtensions = apiClientToFileExtensions;
        _apiClientToFileExtensions.BaseAddress = Constants.BackupBaseAddress;
        _apiClientToFileExtensions.ServiceUri = "file_extensions";
        _mapper = mapper;
    }
    public async Task<IEnumerable<RecognizedExtensionInfo>> GetSafeExtensionsAsync()
    {
        // A null reply stays null through the ?. chain, skips the normalization and is returned as
        // null.
        var safeExtensions = (await _apiClientToFileExtensions.GetAsync<IEnumerable<RecognizedExtensionInfo>>("", _emptyQueryParametersCollection, _cancellationTokenSource.Token))?.ToList();

        safeExtensions?.ForEach(extension =>
        {
            // Strips spaces and dots from both ends, lowercases, then adds one leading dot, e.g. "
            // .EXE " becomes ".exe" and "tar.gz." becomes ".tar.gz".
            extension.Name = "." + extension.Name.Trim([' ', '.']).ToLowerInvariant();
        });

        return safeExtensions;
    }

    public async Task<IEnumerable<RecognizedExtensionInfo>> GetDetectedExtensionsAsync()
    {
        var detectedExtensions = await ApiClient.GetAsync<IEnumerable<RecognizedExtensionInfo>>("", _emptyQueryParametersCollection, _cancellationTokenSource.Token);

        // Applies the same normalization as GetSafeExtensionsAsync, here through the ForEach
        // extension on the returned sequence itself.
        detectedExtensions.ForEach(extension =>
        {
            extension.Name = "." + extension.Name.Trim([' ', '.']).ToLowerInvariant();
        });

        return (detectedExtensions);
    }
    public async Task<bool> ReportSuspiciousExtensionAsync(SuspiciousExtensionInfo extension)
        => (await ApiClient.PostAsync<SuspiciousExtensionInfo>("", _emptyQueryParametersCollection, extension, _cancellationTokenSource.Token) != null);

    public async Task<bool> ReportDetectionAsync(NotificationInfo notification) 
        => (await ApiClient.PostAsync<NotificationInfo>("ransomwareDetected/", _emptyQueryParametersCollection, notification, _cancellationTokenSource.Token) != null);

    public async Task<bool> SuppressDetectionAsync(NotificationInfo notification)
        => (await ApiClient.PostAsync<NotificationInfo>("ransomwareRemoved/", _emptyQueryParametersCollection, notification, _cancellationTokenSource.Token) != null);
}
