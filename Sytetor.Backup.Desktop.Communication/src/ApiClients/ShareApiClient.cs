/*
 * Client for the backup service's "shares" endpoints. It lists all shares and the "my-shares/" and
 * "with-me/" subsets, reads, creates, updates and cancels a single share, adds a relation to a
 * share and requests a share link. SharingRequest and ShareRelationRequest objects are mapped to
 * contract types by AutoMapper before they are sent. Each call uses the inherited ApiClient, the
 * empty query collection and the inherited cancellation token.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Autofac;
using AutoMapper;
using Sytetor.Backup.Desktop.Communication.Component.ApiClient;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Share;
using Sytetor.Backup.Desktop.Interoperability.Domains.Share.Models;

namespace Sytetor.Backup.Desktop.Communication.ApiClients;

public class ShareApiClient : ApiClientBase, IShareApiClient
{
    private readonly IMapper _mapper;
    /// <summary>
    /// The base gets a selector for ShareApiServiceUri, while the constructor body then sets the
    /// "shares" segment on the inherited ApiClient.
    /// </summary>
    public ShareApiClient(ILifetimeScope lifetimeScope, IApiClient apiClient, IMapper mapper) : base(lifetimeScope, apiClient, config => config.ShareApiServiceUri)
    {
        _mapper = mapper;
        ApiClient.BaseAddress = Constants.BackupBaseAddress;
        ApiClient.ServiceUri = "shares";
    }

    public async Task<IEnumerable<ShareInfo>> GetSharesAsync()
    {
        // The empty path addresses the "shares" collection itself.
        return await ApiClient.GetAsync<IEnumerable<ShareInfo>>("", _emptyQueryParametersCollection, _cancellationTokenSource.Token);
    }

    public async Task<IEnumerable<ShareInfo>> GetMySharesAsync()
    {
        return await ApiClient.GetAsync<IEnumerable<ShareInfo>>("my-shares/", _emptyQueryParametersCollection, _cancellationTokenSource.Token);
    }

    public async Task<IEnumerable<ShareInfo>> GetSharesWithMeAsync()
    {
        return await ApiClient.GetAsync<IEnumerable<ShareInfo>>("with-me/", _emptyQueryParametersCollection, _cancellationTokenSource.Token);
    }

    public async Task<ShareInfo> GetShareAsync(long shareCloudId)
    {
        // The share's cloud id forms the whole relative path, e.g. 15 gives "15/".
        return await ApiClient.GetAsync<ShareInfo>($"{shareCloudId}/", _emptyQueryParametersCollection, _cancellationTokenSource.Token);
    }

    public async Task<ShareInfo> CreateShareAsync(SharingRequest sharingRequest)
    {
        var shareRequestInfo = _mapper.Map<ShareRequestInfo>(sharingRequest);
        // Creation posts to the collection root with the mapped request and returns the share the
        // service sends back.
        return await ApiClient.PostAsync<ShareInfo, ShareRequestInfo>("", _emptyQueryParametersCollection, shareRequestInfo, _cancellationTokenSource.Token);
    }

    public async Task<ShareInfo> UpdateShareAsync(long shareCloudId, SharingRequest sharingRequest)
    {
        var shareRequestInfo = _mapper.Map<ShareRequestInfo>(sharingRequest);
        return await ApiClient.PutAsync<ShareInfo, ShareRequestInfo>($"/{shareCloudId}", _emptyQueryParametersCollection, shareRequestInfo, _cancellationTokenSource.Token);
    }

    public async Task<bool> CancelShareAsync(long shareCloudId)
    {
        await ApiClient.DeleteAsync($"{shareCloudId}/", _emptyQueryParametersCollection, _cancellationTokenSource.Token);
        // Reports true whenever DeleteAsync finishes without throwing; no branch returns false.
        return true;
    }

    public async Task<bool> CreateShareRelationAsync(ShareRelationRequest shareRelationRequest)
    {
        // Only the body is mapped; the share id for the path is read from the unmapped request.
        var shareRelationRequestInfo = _mapper.Map<ShareRelationRequestInfo>(shareRelationRequest);

        // The returned ShareInfo is discarded, and success means only that the reply was not null.
        return await ApiClient.PostAsync<ShareInfo, ShareRelationRequestInfo>($"relations/{shareRelationRequest.ShareId}", _emptyQueryParametersCollection, shareRelationRequestInfo, _cancellationTokenSource.Token) != null;
    }


    public async Task<ShareLinkInfo> CreateShareLinkAsync(string uuid)
    {
        // The body is an empty ShareLinkInfo; the uuid is appended unchanged, so "abc" posts to
        // "link/abc".
        var info = new ShareLinkInfo();
        return await ApiClient.PostAsync<ShareLinkInfo>($"link/" + uuid, _emptyQueryParametersCollection, info, _cancellationTokenSource.Token);
    }
}
