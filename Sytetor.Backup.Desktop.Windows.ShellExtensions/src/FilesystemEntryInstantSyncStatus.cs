namespace Sytetor.Backup.Desktop.Windows.ShellExtensions
{
	/// <summary>
	/// Each value keys OverlayIcons and is matched by exactly one handler subclass. The leading
	/// digit of each icon file name repeats the value.
	/// </summary>
	public enum FilesystemEntryInstantSyncStatus : byte
	{
		/// <summary>
		/// Zero, so this is also the value of an unassigned field.
		/// </summary>
		Unknown = 0,

		/// <summary>
		/// The filesystem entry is under evaluation to be instant synchronizable or not.
		/// </summary>
		Inspecting = 1,

		/// <summary>
		/// The filesystem entry is not monitored for instant synchronization because it is outside the monitored root folder.
		/// </summary>
		NotMonitored = 2,

		/// <summary>
		/// The filesystem entry is monitored for instant synchronization but it cannot be backed up due to an user policy rule having been defined for ignoring such file system entries.
		/// </summary>
		Ignored = 3,

		/// <summary>
		/// The filesystem entry is monitored for instant synchronization but it is queued due to it has been updated since last synchronization.
		/// </summary>
		SynchPending = 4,

		/// <summary>
		/// The filesystem entry is monitored for instant synchronization and is synchronizing with library due to it has been updated since last synchronization.
		/// </summary>
		Synching = 5,

		/// <summary>
		/// The filesystem entry is monitored for instant synchronization and its data is up to date with library.
		/// </summary>
		Synched = 6,

		/// <summary>
		/// The filesystem entry is monitored for instant synchronization but it synchronized during last cycle experimented an error during syncting process with library.
		/// </summary>
		SyncError = 7,
	}
}
