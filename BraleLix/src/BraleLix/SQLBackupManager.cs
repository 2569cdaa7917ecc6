/*
 * Wraps the engine's SQL backup manager, its SQL backup streams and the VSS SQL restore context.
 * Submit turns the engine's array of stream handles into SQLBackupStream objects. Each stream and
 * the restore context copy engine state into managed fields by casting their handle to a view
 * struct, after every engine call that can change it. A restore is queued in place or with name
 * mappings, then each database is reported, then post ends it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace BraleLix
{
	public partial class SQLBackupManager
	{
		[return: MarshalAs(UnmanagedType.U1)]
		public unsafe bool QueueVersionBackup(string LatestRelatedVersionMetadataPath, ALNEMEX_COMPRESSION_TYPE compression_type)
		{
			bool result = Module1.sql_backup_manager_queue_version(manager, Module1.fq(LatestRelatedVersionMetadataPath), compression_type);
			// Keeps this instance reachable until the engine call has returned, so the manager
			// pointer passed above belongs to a live object for the whole call.
			GC.KeepAlive(this);
			return result;
		}

		/// <summary>
		/// Prepares the queued database backups; on success streams holds one stream per database.
		/// </summary>
		[return: MarshalAs(UnmanagedType.U1)]
		public unsafe bool Submit()
		{
			ulong count = 0;
			SQL_Backup_Stream** native_streams = Module1.sql_backup_manager_submit(manager, &count);
			// A null array means the submit failed, and streams is left as it was. A non-null
			// array with a count of 0 gives an empty list and true.
			if (native_streams == null)
			{
				return false;
			}
			// Each successful Submit replaces the list, so streams from an earlier call are no
			// longer held here.
			streams = new List<SQLBackupStream>();
			for (ulong i = 0; i < count; i++)
			{
				SQLBackupStream stream = new SQLBackupStream { stream = native_streams[i], CanSetCompression = true };
				stream.UpdateFields();
				streams.Add(stream);
			}
			return true;
		}
	}

	public partial class SQLBackupStream
	{
		internal unsafe void UpdateFields()
		{
			SQL_Backup_Stream_View* view = (SQL_Backup_Stream_View*)stream;
			bytes_to_read_from_disk = view->bytes_to_read_from_disk;
			real_length = view->real_length;
			version = view->version;
			stream_error = view->stream_error;
			prepare_error = view->prepare_error;
			// Each flag is set by equality with one enum value, so at most one is true; any other
			// prepare_error_type leaves all three false.
			contains_fatal_error = view->prepare_error_type == PREPARE_BACKUP_ERROR_TYPE.FATAL;
			contains_retryable_error = view->prepare_error_type == PREPARE_BACKUP_ERROR_TYPE.RETRYABLE;
			contains_undefined_error = view->prepare_error_type == PREPARE_BACKUP_ERROR_TYPE.UNDEFINED;
			databaseBackupGuid = Module1.ToManaged(view->database_backup_guid);
			instance_name = Module1.ToManaged(view->instance_name);
			component_name = Module1.ToManaged(view->component_name);
			error_description = Module1.ToManaged(view->error_description);
		}

		public unsafe TerminateBackupResult TerminateSuccess(string metadata_path)
		{
			bool success;
			// The UTF-8 array is pinned only inside this block, so the engine may read the path
			// during the call but not keep the pointer.
			fixed (byte* path = Module1.ToNative(metadata_path))
			{
				success = Module1.terminate_sql_backup_success(stream, (sbyte*)path);
			}
			// Fields are read again after terminating, so stream_error and error_description show
			// the outcome of the terminate call.
			UpdateFields();
			return new TerminateBackupResult { success = success, metadata_path = metadata_path };
		}
	}

	public partial class VSS_SQL_Restore_Manager
	{
		internal unsafe void update_fields()
		{
			Alnemex_VSS_SQL_Restore_Ctx_View* view = (Alnemex_VSS_SQL_Restore_Ctx_View*)ctx;
			error_enum = view->error_enum;
			error_description = Module1.ToManaged(view->error_description);
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public bool queue_in_place(string metadata_path)
		{
			return queue_alternate_path(metadata_path, new List<VSS_Name_Mapping>());
		}

		/// <summary>
		/// Queues the version for restore, each original file going to its alternate directory; an
		/// empty list restores in place.
		/// </summary>
		[return: MarshalAs(UnmanagedType.U1)]
		public unsafe bool queue_alternate_path(string metadata_path, List<VSS_Name_Mapping> mappings)
		{
			// Two parallel arrays live on the stack, and entry i of each comes from mapping i. An
			// empty list gives zero-length arrays and a count of 0.
			sbyte** originals = stackalloc sbyte*[mappings.Count];
			sbyte** directories = stackalloc sbyte*[mappings.Count];
			for (int i = 0; i < mappings.Count; i++)
			{
				originals[i] = Module1.fq(mappings[i].original_fullpath);
				directories[i] = Module1.fq(mappings[i].alternate_directory);
			}
			bool result;
			fixed (byte* path = Module1.ToNative(metadata_path))
			{
				result = Module1.vss_restore_queue(ctx, (sbyte*)path, (ulong)mappings.Count, originals, directories);
			}
			// The copies made by fq are released here with iy after the engine call, whatever it
			// returned.
			for (int i = 0; i < mappings.Count; i++)
			{
				Module1.iy(originals[i]);
				Module1.iy(directories[i]);
			}
			update_fields();
			return result;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public bool post()
		{
			return Complete();
		}

		public void report_as_failed(string instance_name, string database_name)
		{
			report(instance_name, database_name, false);
		}

		public void report_as_succeeded(string instance_name, string database_name)
		{
			report(instance_name, database_name, true);
		}

		/// <summary>
		/// Both names are pinned only for the call. The error fields are then read again, so a
		/// failed report shows in error_enum and error_description.
		/// </summary>
		private unsafe void report(string instance_name, string database_name, bool success)
		{
			fixed (byte* instance = Module1.ToNative(instance_name))
			fixed (byte* database = Module1.ToNative(database_name))
			{
				Module1.vss_restore_report(ctx, (sbyte*)instance, (sbyte*)database, success);
			}
			update_fields();
		}
	}
}
