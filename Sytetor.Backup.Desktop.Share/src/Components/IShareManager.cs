/*
 * Declares the share contract: two listings (shares received and shares made), creating and
 * cancelling a share, and adding a relation to a share. Cancel and relation calls report success
 * as a bool, and all are bound to IShareContext.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Share;
using Sytetor.Backup.Desktop.Interoperability.Domains.Share.Contexts;
using Sytetor.Backup.Desktop.Interoperability.Domains.Share.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Sytetor.Backup.Desktop.Share.Components
{
	public interface IShareManager : IComponent<IShareContext>
	{
		Task<IEnumerable<Sharing>> GetSharedWithMeAsync();

		Task<IEnumerable<Sharing>> GetMySharesAsync();

		Task<Sharing> CreateShareAsync(SharingRequest sharingCreateRequest);

		Task<bool> CancelShareAsync(long shareId);

		Task<bool> CreateShareRelationAsync(ShareRelationRequest shareRelationRequest);
	}
}
