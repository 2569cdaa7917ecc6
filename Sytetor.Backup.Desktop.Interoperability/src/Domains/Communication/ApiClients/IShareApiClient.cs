using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Share;
using Sytetor.Backup.Desktop.Interoperability.Domains.Share.Models;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;

/// <summary>
/// Contract for shares. There are three list scopes: all shares (created by or shared with the
/// caller), the caller's own, and those shared with the caller. Update and cancel address a share
/// by its cloud ID. Link creation takes a string uuid rather than a cloud ID.
/// </summary>
public interface IShareApiClient : IServiceClient, IComponent<ICommunicationContext>
{
    /// <summary>
    /// Gets shares which is created by or shared with caller user.
    /// </summary>
    /// <returns>Shares.</returns>
    Task<IEnumerable<ShareInfo>> GetSharesAsync();

    /// <summary>
    /// Gets shares which is created by caller user.
    /// </summary>
    /// <returns>Shares.</returns>
    Task<IEnumerable<ShareInfo>> GetMySharesAsync();

    /// <summary>
    /// Gets shares which is shared with caller user.
    /// </summary>
    /// <returns>Shares.</returns>
    Task<IEnumerable<ShareInfo>> GetSharesWithMeAsync();

    /// <summary>
    /// Gets share.
    /// </summary>
    /// <param name="shareCloudId">CloudId of share.</param>
    /// <returns>Share.</returns>
    Task<ShareInfo> GetShareAsync(long shareCloudId);

    /// <summary>
    /// Creates share with single api call.
    /// </summary>
    /// <param name="share">Share to create.</param>
    /// <returns>Created share.</returns>
    Task<ShareInfo> CreateShareAsync(SharingRequest share);

    /// <summary>
    /// Updates share.
    /// </summary>
    /// <param name="shareCloudId">Cloud ID of share.</param>
    /// <param name="sharingRequest">Share to update.</param>
    /// <returns>Updated share.</returns>
    Task<ShareInfo> UpdateShareAsync(long shareCloudId, SharingRequest sharingRequest);

    /// <summary>
    /// Cancels share.
    /// </summary>
    /// <param name="shareCloudId">Cloud ID of share.</param>
    Task<bool> CancelShareAsync(long shareCloudId);

    /// <summary>
    /// Creates share relation.
    /// </summary>
    /// <param name="shareRelationRequest">Share relation to create.</param>
    Task<bool> CreateShareRelationAsync(ShareRelationRequest shareRelationRequest);

    /// <summary>
    /// Create a share link for given uuid.
    /// </summary>
    /// <param name="uuid">Given id</param>
    /// <returns>Created link</returns>
    Task<ShareLinkInfo> CreateShareLinkAsync(string uuid);
}
