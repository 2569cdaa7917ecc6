/*
 * Turns share API results into Sharing models for the share module. The two listing methods fetch
 * share info, map it through the context's mapper, then request a link for each entry one by one
 * and store it, falling back to an empty string. In those listings any failure is logged and
 * yields null. CreateShareAsync first checks the caller's own shares for a duplicate, then
 * creates, maps and links the new share, letting exceptions through. Cancel and relation calls
 * pass straight to the API client.
 */
using Autofac;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Share;
using Sytetor.Backup.Desktop.Interoperability.Domains.Share.Contexts;
using Sytetor.Backup.Desktop.Interoperability.Domains.Share.Models;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Sytetor.Backup.Desktop.Share.Components
{
	public class ShareManager : ComponentBase<IShareContext>, IShareManager
	{
		private readonly IShareApiClient _shareApiClient;

		public ShareManager(ILifetimeScope lifetimeScope, IShareApiClient shareApiClient) : base(lifetimeScope)
		{
			_shareApiClient = shareApiClient;
		}

		public async Task<IEnumerable<Sharing>> GetMySharesAsync()
		{
			try
			{
				var shareInfoList = await _shareApiClient.GetMySharesAsync();

				//Fetching sharing links

				var sharingList = Context.Mapper.Map<IEnumerable<Sharing>>(shareInfoList);
				foreach (var sharing in sharingList)
				{
					// One link request per entry, awaited in turn, so a list of n shares costs n
					// extra calls; a null response leaves Link empty.
					var linkInfo = await _shareApiClient.CreateShareLinkAsync(sharing.Uuid);
					sharing.Link = linkInfo?.Link ?? string.Empty;
				}

				return sharingList;
			}
			catch (System.Exception ex)
			{
				Logger.LogError($"Failed to fetch list of shared. Exception: {ex.Message}");

				// Callers get null, not an empty list, when the fetch, the mapping or any link
				// request throws.
				return null;
			}
		}

		public async Task<IEnumerable<Sharing>> GetSharedWithMeAsync()
		{
			try
			{
				var shareInfoList = await _shareApiClient.GetSharesWithMeAsync();

				//Fetching sharing links

				var sharingList = Context.Mapper.Map<IEnumerable<Sharing>>(shareInfoList);
				foreach (var sharing in sharingList)
				{
					var linkInfo = await _shareApiClient.CreateShareLinkAsync(sharing.Uuid);
					sharing.Link = linkInfo?.Link ?? string.Empty;
				}

				return sharingList;
			}
			catch (System.Exception ex)
			{
				Logger.LogError($"Failed to fetch list of shared with me. Exception: {ex.Message}");

				return null;
			}
		}

		public async Task<Sharing> CreateShareAsync(SharingRequest sharingCreateRequest)
		{
			var sharedWith = await _shareApiClient.GetMySharesAsync();

			foreach (ShareInfo shareWith in sharedWith)
			{
				// Example: a request for item 7 of some type with relations [3,5] is compared
				// against existing shares. If an existing share has the same type and item 7 and
				// its relations include 5, creation stops before any API write.
				if (shareWith.Item.ItemType.Equals(sharingCreateRequest.ItemType) && shareWith.Item.ItemId == sharingCreateRequest.ItemId)
				{
					foreach (var relationId in sharingCreateRequest.RelationId)
					{
						var relation = shareWith.Relations.Where(x => x.RelationId == relationId);

						if (relation.Any()) throw new System.Exception("This item has been shared with this relation before in this type!");
					}
				}
			}

			var shareInfo = await _shareApiClient.CreateShareAsync(sharingCreateRequest);

			var sharing = Context.Mapper.Map<Sharing>(shareInfo);

			//Creating sharing link.

			var linkInfo = await _shareApiClient.CreateShareLinkAsync(sharing.Uuid);
			sharing.Link = linkInfo?.Link ?? string.Empty;

			return sharing;
		}

		public async Task<bool> CancelShareAsync(long shareId)
		{
			return await _shareApiClient.CancelShareAsync(shareId);
		}

		public async Task<bool> CreateShareRelationAsync(ShareRelationRequest shareRelationRequest)
		{
			return await _shareApiClient.CreateShareRelationAsync(shareRelationRequest);
		}
	}
}
