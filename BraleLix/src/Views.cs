/*
 * Each view is applied by casting a handle, or a returned struct's address, to a pointer of its
 * type. A field added, removed or resized therefore shifts the offsets of every field after it.
 */
using System.Runtime.InteropServices;

// The leading fields of the engine's handles, as the managed side reads them after each call. The
// engine's own structs (Backup_Stream, Local_Restore_Ctx, ...) stay opaque; these views give names
// to the fields at their start, in the engine's order.

[StructLayout(LayoutKind.Sequential)]
internal unsafe struct Backup_Stream_View
{
	/// <summary>
	/// In sequential layout stream_length sits at offset 0, real_length at 8 and version at 16;
	/// BackupStream.UpdateFields reads every field of this view.
	/// </summary>
	public ulong stream_length;
	public ulong real_length;
	public int version;
	public Stream_Error stream_error;
	public BACKUP_ERROR prepare_error;
	public sbyte* guid;
	public sbyte* file_name;
	public sbyte* error_description;
}

[StructLayout(LayoutKind.Sequential)]
internal unsafe struct SQL_Backup_Stream_View
{
	public ulong bytes_to_read_from_disk;
	public ulong real_length;
	public int version;
	public Stream_Error stream_error;
	public BACKUP_ERROR prepare_error;
	/// <summary>
	/// SQLBackupStream.UpdateFields turns this value into its three contains_ flags.
	/// </summary>
	public PREPARE_BACKUP_ERROR_TYPE prepare_error_type;
	public sbyte* database_backup_guid;
	public sbyte* instance_name;
	public sbyte* component_name;
	public sbyte* error_description;
}

[StructLayout(LayoutKind.Sequential)]
internal struct Backup_Stream_Advance_Result_View
{
	/// <summary>
	/// BackupStreamAdvanceResult reads this through the address of its copy of the returned result,
	/// so the view must be no larger than that struct.
	/// </summary>
	public ulong disk_read_size;
	public ulong write_size;
}

[StructLayout(LayoutKind.Sequential)]
internal unsafe struct Backup_Metadata_View
{
	public sbyte* chain_guid;
	public sbyte* file_path;
	public sbyte* hash;
	public ulong file_size;
	public long journal_id;
	public long begin_usn;
	public long end_usn;
	public int version;
	public ALNEMEX_HASH_TYPE hash_type;
	public ALNEMEX_COMPRESSION_TYPE compression;
}

[StructLayout(LayoutKind.Sequential)]
internal unsafe struct Local_Restore_Ctx_View
{
	public ulong target_file_size;
	public sbyte* hash;
	public sbyte* chain_guid;
	public sbyte* suggested_path;
	public ALNEMEX_HASH_TYPE hash_type;
}

[StructLayout(LayoutKind.Sequential)]
internal struct Local_Restore_Advance_Result_View
{
	/// <summary>
	/// AdvanceStream narrows this to uint when it builds its result.
	/// </summary>
	public ulong filled_size;
	public Stream_Error error;
}

[StructLayout(LayoutKind.Sequential)]
internal unsafe struct Alnemex_VSS_SQL_Restore_Ctx_View
{
	/// <summary>
	/// update_fields refreshes both after every queue and report call.
	/// </summary>
	public ALNEMEX_VSS_SQL_RESTORE_ERROR error_enum;
	public sbyte* error_description;
}

[StructLayout(LayoutKind.Sequential)]
internal unsafe struct SQL_Information_View
{
	public sbyte* instance_name;
	public sbyte* component_name;
	public sbyte* instance_identifier;
	public sbyte* class_identifier;
	public ulong file_count;
	public sbyte** files;
}

[StructLayout(LayoutKind.Sequential)]
internal unsafe struct SQL_Version_View
{
	public int version;
	public ulong size_needed_for_restore;
	public sbyte* local_path;
	public sbyte* instance_name;
	public sbyte* component_name;
	public sbyte* instance_identifier;
	public sbyte* class_identifier;
	public sbyte* database_backup_guid;
}
