/*
 * Request to remove a monitored folder by id. RemoveFromCloud starts as true, so cloud removal is
 * requested unless a caller sets it to false.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Model
{
	public class RemoveFolderRequest
	{
		public long FolderId
		{
			get;
			set;
		}

		public bool Persist
		{
			get;
			set;
		}

		public bool RemoveFromCloud
		{
			get;
			set;
		} = true;
	}
}
