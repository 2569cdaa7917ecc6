/*
 * Talks to two ransomware-related endpoints. One lists recognized file extensions through a second
 * injected client. The other takes in detected extensions, suspicious-extension reports and
 * notifications that a detection was raised or removed. Both extension lists have their names
 * normalized to a leading dot followed by lowercase text. Report methods turn the service's reply
 * into a bool by testing it for null.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autofac;
using AutoMapper;
using Sytetor.Backup.Desktop.Communication.Component.ApiClient;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Ransomware;
using Sytetor.Backup.Desktop.Interoperability.Extensions;

namespace Sytetor.Backup.Desktop.Communication.ApiClients;

public class RansomWareApiClient : ApiClientBase, IRansomWareApiClient
{
    private readonly IApiClient _apiClient;
    /// <summary>
    /// A separate client, configured for "file_extensions", is used only by GetSafeExtensionsAsync.
    /// </summary>
    private readonly IApiClient _apiClientToFileExtensions;
    private readonly IMapper _mapper;
    public RansomWareApiClient(ILifetimeScope lifetimeScope, IApiClient apiClient, IApiClient apiClientToFileExtensions, IMapper mapper) : base(lifetimeScope, apiClient, config => config.FileApiServiceUri)
    {
        // This field is configured with "ransomwareExtensions", yet every method except
        // GetSafeExtensionsAsync calls the inherited ApiClient property, not this field.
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
        // If the GET yields null, the null-conditional operators make the method return null
        // instead of throwing; ToList materializes the items so their names can be rewritten in
        // place.
        var extensions = (await _apiClientToFileExtensions.GetAsync<IEnumerable<RecognizedExtensionInfo>>("", _emptyQueryParametersCollection, _cancellationTokenSource.Token))?.ToList();

        // Strips dots and spaces from both ends, lowercases, then adds one dot, so " .DOCX " and
        // "..Exe." become ".docx" and ".exe".
        extensions?.ForEach(extension => extension.Name = "." + extension.Name.Trim('.', ' ').ToLowerInvariant());

        return extensions;
    }
    public async Task<IEnumerable<RecognizedExtensionInfo>> GetDetectedExtensionsAsync()
    {
        var detectedExtensions = await ApiClient.GetAsync<IEnumerable<RecognizedExtensionInfo>>("", _emptyQueryParametersCollection, _cancellationTokenSource.Token);

        detectedExtensions.ForEach(extension => extension.Name = "." + extension.Name.Trim('.', ' ').ToLowerInvariant());

        return detectedExtensions;
    }

    public async Task<bool> ReportSuspiciousExtensionAsync(SuspiciousExtensionInfo extension)
    {
        var response = await ApiClient.PostAsync<SuspiciousExtensionInfo>("", _emptyQueryParametersCollection, extension, _cancellationTokenSource.Token);
        // True only when the service returned a non-null reply to the report.
        return response != null;
    }

    public async Task<bool> ReportDetectionAsync(NotificationInfo notification)
    {
        // Detection and suppression send the same NotificationInfo shape and differ only in the
        // "ransomwareDetected/" versus "ransomwareRemoved/" path.
        var response = await ApiClient.PostAsync<NotificationInfo>("ransomwareDetected/", _emptyQueryParametersCollection, notification, _cancellationTokenSource.Token);
        return response != null;
    }

    public async Task<bool> SuppressDetectionAsync(NotificationInfo notification)
    {
        var response = await ApiClient.PostAsync<NotificationInfo>("ransomwareRemoved/", _emptyQueryParametersCollection, notification, _cancellationTokenSource.Token);
        return response != null;
    }
}
