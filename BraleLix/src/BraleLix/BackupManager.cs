using System;
using System.Runtime.InteropServices;

namespace BraleLix
{
	public partial class BackupManager
	{
		/// <summary>
		/// Creates the native manager and the buffer that QueueFull copies paths into; init_ok tells
		/// whether the engine gave a manager.
		/// </summary>
		public unsafe BackupManager()
		{
			manager = Module1.init_backup_manager();
			init_ok = manager != null;
			temp_buffer_cap = 32768UL;
			temp_buffer = (char*)Marshal.AllocHGlobal((IntPtr)(long)(temp_buffer_cap * sizeof(char)));
		}

		unsafe ~BackupManager()
		{
			Marshal.FreeHGlobal((IntPtr)temp_buffer);
		}

		/// <summary>
		/// Prepares every queued backup and returns one stream per queued file, in queue order; a
		/// stream whose file could not be prepared carries prepare_error.
		/// </summary>
		public unsafe BackupStream[] Submit()
		{
			ulong count = 0;
			Backup_Stream** native_streams = Module1.backup_manager_submit(manager, &count);
			BackupStream[] streams = new BackupStream[count];
			for (ulong i = 0; i < count; i++)
			{
				streams[i] = new BackupStream { stream = native_streams[i], CanSetCompression = true };
				streams[i].UpdateFields();
			}
			GC.KeepAlive(this);
			return streams;
		}
	}

	public partial class BackupStream
	{
		/// <summary>
		/// Copies the native stream's state into the managed fields.
		/// </summary>
		internal unsafe void UpdateFields()
		{
			Backup_Stream_View* view = (Backup_Stream_View*)stream;
			stream_length = view->stream_length;
			real_length = view->real_length;
			version = view->version;
			guid = Module1.ToManaged(view->guid);
			file_name = Module1.ToManaged(view->file_name);
			prepare_error = view->prepare_error;
			stream_error = view->stream_error;
			error_description = Module1.ToManaged(view->error_description);
		}

		/// <summary>
		/// Ends a stream that was read to its end and writes the version's metadata to the path given.
		/// </summary>
		public unsafe TerminateBackupResult TerminateSuccess(string metadata_path)
		{
			bool success;
			fixed (byte* path = Module1.ToNative(metadata_path))
			{
				success = Module1.terminate_backup_success(stream, (sbyte*)path).success;
			}
			UpdateFields();
			return new TerminateBackupResult { success = success, metadata_path = metadata_path };
		}
	}

	public partial class BackupStreamAdvanceResult
	{
		internal unsafe BackupStreamAdvanceResult(Backup_Stream_Advance_Result result)
		{
			Backup_Stream_Advance_Result_View* view = (Backup_Stream_Advance_Result_View*)&result;
			disk_read_size = view->disk_read_size;
			write_size = view->write_size;
		}
	}

	public partial class RestoreStream
	{
		internal static unsafe RestoreStream FromNative(Local_Restore_Ctx* context)
		{
			Local_Restore_Ctx_View* view = (Local_Restore_Ctx_View*)context;
			return new RestoreStream
			{
				internal_ctx = context,
				target_file_size = view->target_file_size,
				Hash = Module1.ToManaged(view->hash),
				ChainGuid = Module1.ToManaged(view->chain_guid),
				hash_type = view->hash_type,
				SuggestedPath = Module1.ToManaged(view->suggested_path)
			};
		}

		/// <summary>
		/// Fills the buffer with the next restored bytes; a filled_size of 0 with no error is the end.
		/// </summary>
		public unsafe RestoreAdvanceResult AdvanceStream(void* output_buffer, uint buffer_size)
		{
			Local_Restore_Advance_Result result = Module1.advance_local_restore(internal_ctx, output_buffer, buffer_size);
			Local_Restore_Advance_Result_View* view = (Local_Restore_Advance_Result_View*)&result;
			return new RestoreAdvanceResult((uint)view->filled_size, view->error);
		}
	}

	public partial class AlnemexHasher
	{
		public unsafe AlnemexHasher(ALNEMEX_HASH_TYPE hash_type)
		{
			context = Module1.alnemex_init_hash_stream(hash_type);
		}

		/// <summary>
		/// Returns the hash of everything fed, as hex, and releases the native hasher.
		/// </summary>
		public unsafe string End()
		{
			sbyte* hashText = stackalloc sbyte[80];
			Module1.alnemex_end_hash_stream(context, hashText, 80UL);
			context = null;
			return Module1.ToManaged(hashText);
		}
	}
}
