/*
 * Managed wrappers hold raw pointers to native backup, SQL backup, restore, VSS restore and
 * hashing contexts, and forward each operation to a Module1 function. Most wrappers then refresh
 * their own fields or call GC.KeepAlive so the object stays reachable while native code uses its
 * pointer. Helper classes copy strings into unmanaged memory and dispose everything registered
 * with a marshal_context together. A singleton stack runs the registered handlers on domain unload
 * or process exit. Fixed-size opaque structs and enums give managed code the sizes and values of
 * the native types.
 */
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Security;
using System.Threading;
using System.Collections.Generic;
using static System.Runtime.CompilerServices.RuntimeHelpers;
using static System.Diagnostics.DebuggerStepThroughAttribute;
using static System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptionsAttribute;
using static System.Runtime.InteropServices.MarshalAsAttribute;
using static System.Runtime.CompilerServices.DecimalConstantAttribute;
using static System.Runtime.InteropServices.UnmanagedType;
using static System.Runtime.InteropServices.LayoutKind;
using static System.Runtime.InteropServices.CallingConvention;

namespace vc.cppcli.modopts {

	internal class ThisPointer
	{
	}
}
namespace msclr.interop {
	internal class context_node_base
	{
		/// <summary>
		/// Static flag set to true when the type loads and shared by every derived class; nothing
		/// shown here reads it.
		/// </summary>
		public static bool _Needs_Context = true;
	}

	internal class UnmanagedBuffer : context_node_base, IDisposable
	{
		private unsafe sbyte* _ptr;

		private unsafe void ReleaseBuffer()
		{
			Module1.iy(_ptr);
			GC.KeepAlive(this);
		}

		/// <summary>
		/// Both branches end by passing _ptr to Module1.iy, the disposing branch directly and the
		/// other through ReleaseBuffer, so the flag does not change the outcome.
		/// </summary>
		[HandleProcessCorruptedStateExceptions]
		protected virtual unsafe void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			if (disposing)
			{
				Module1.iy(_ptr);
				GC.KeepAlive(this);
			}
			else
			{
				ReleaseBuffer();
			}
		}

		/// <summary>
		/// Runs Dispose(true), then SuppressFinalize keeps the runtime from finalizing the object
		/// later, and KeepAlive keeps it reachable until both steps finish.
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
			GC.KeepAlive(this);
		}
	}

	/// <summary>
	/// Copies a managed string into unmanaged memory as null-terminated UTF-16 and writes that
	/// address into the caller's char* slot; the memory stays valid until this handle is disposed.
	/// </summary>
	internal class UnicodeStringHandle : context_node_base, IDisposable
	{
		private IntPtr _ip;

		public unsafe UnicodeStringHandle(char** _to_object, string _from_object)
		{
			// StringToHGlobalUni returns IntPtr.Zero for a null string, so a null input leaves the
			// caller with a null char* and nothing to free.
			_ip = Marshal.StringToHGlobalUni(_from_object);
			*_to_object = (char*)_ip.ToPointer();
			GC.KeepAlive(this);
		}

		/// <summary>
		/// Frees only a non-zero handle and zeroes it afterwards, so a second Dispose, or a handle
		/// built from a null string, does no work.
		/// </summary>
		private void FreeString()
		{
			if (_ip != IntPtr.Zero)
			{
				Marshal.FreeHGlobal(_ip);
				_ip = IntPtr.Zero;
			}
			GC.KeepAlive(this);
		}

		[HandleProcessCorruptedStateExceptions]
		protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			if (disposing)
			{
				FreeString();
			}
			else
			{
				FreeString();
			}
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
			GC.KeepAlive(this);
		}
	}

	/// <summary>
	/// Collects objects in _clean_up_list and disposes them together; entries that are not
	/// IDisposable stay in the list but are skipped.
	/// </summary>
	internal class marshal_context : IDisposable
	{
		internal readonly LinkedList<object> _clean_up_list = new LinkedList<object>();

		private void CleanUp()
		{
			// LinkedList enumerates from first to last, so items are disposed in the order they
			// were added.
			foreach (object item in _clean_up_list)
			{
				IDisposable disposable = item as IDisposable;
				if (disposable != null)
				{
					disposable.Dispose();
				}
			}
			GC.KeepAlive(this);
		}

		/// <summary>
		/// With disposing false the list is left untouched.
		/// </summary>
		protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			if (disposing)
			{
				CleanUp();
			}
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
			GC.KeepAlive(this);
		}
	}
}

namespace BraleLix {
	public partial class BackupStreamAdvanceResult
	{
		public ulong disk_read_size;

		public ulong write_size;

		public BackupStreamAdvanceResult()
		{
		}
	}

	public class VSS_Name_Mapping
	{
		public string original_fullpath;

		public string alternate_directory;

		public VSS_Name_Mapping()
		{
			original_fullpath = null;
			alternate_directory = null;
		}
	}

	public partial class VSS_SQL_Restore_Manager
	{
		public unsafe Alnemex_VSS_SQL_Restore_Ctx* ctx;

		public ALNEMEX_VSS_SQL_RESTORE_ERROR error_enum;

		public string error_description;

		/// <summary>
		/// ctx is cleared, then replaced by the newly created native context, and update_fields
		/// runs right after creation, as it does after each native call below.
		/// </summary>
		public unsafe VSS_SQL_Restore_Manager()
		{
			ctx = null;
			error_description = null;
			ctx = Module1.create_vss_restore_context();
			update_fields();
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public unsafe bool submit()
		{
			// submit and Complete share one pattern: call the native function on ctx, run
			// update_fields, then return the native bool unchanged.
			bool result = Module1.apply_vss_restore(ctx);
			update_fields();
			return result;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public unsafe bool Complete()
		{
			bool result = Module1.complete_vss_restore_ctx(ctx);
			update_fields();
			return result;
		}

		/// <summary>
		/// The pointer is nulled after release, so the object no longer refers to the freed native
		/// context.
		/// </summary>
		public unsafe void free_context()
		{
			Module1.release_vss_context(ctx);
			ctx = null;
		}
	}

	public partial class BackupStream
	{
		public unsafe Backup_Stream* stream;

		public ulong stream_length;

		public ulong real_length;

		public int version;

		public string guid;

		public string file_name;

		/// <summary>
		/// Gate for SetCompression; AdvanceStream and SetCompression both clear it.
		/// </summary>
		public bool CanSetCompression;

		public BACKUP_ERROR prepare_error;

		public Stream_Error stream_error;

		public string error_description;

		public unsafe BackupStreamAdvanceResult AdvanceStream(void* output_buffer, ulong buffer_size)
		{
			// Clearing the flag before reading means that once data has been pulled,
			// SetCompression returns false until the flag becomes true again.
			CanSetCompression = false;
			BackupStreamAdvanceResult result = new BackupStreamAdvanceResult(Module1.read_backup_stream(stream, output_buffer, buffer_size));
			UpdateFields();
			return result;
		}

		public unsafe void EnableHashValidation()
		{
			// KeepAlive holds this object reachable until the native call on stream returns.
			Module1.stream_enable_real_file_hash(stream);
			GC.KeepAlive(this);
		}

		public unsafe void DisableHashValidation()
		{
			Module1.stream_disable_real_file_hash(stream);
			GC.KeepAlive(this);
		}

		public unsafe void TerminateFailedStream()
		{
			// The stream is terminated before it is freed, and the pointer is nulled afterwards,
			// so this wrapper no longer points at released memory.
			Module1.terminate_backup_fail(stream);
			Module1.free_backup_stream(stream);
			stream = null;
		}

		/// <summary>
		/// Succeeds at most once each time the flag is true. Example: with the flag true,
		/// SetCompression(Lz4) applies Lz4 and returns true; a second call returns false without
		/// touching the stream.
		/// </summary>
		[return: MarshalAs(UnmanagedType.U1)]
		public unsafe bool SetCompression(ALNEMEX_COMPRESSION_TYPE ctype)
		{
			bool result;
			if (!CanSetCompression)
			{
				result = false;
			}
			else
			{
				Module1.set_backup_stream_compression(stream, ctype);
				CanSetCompression = false;
				result = true;
			}
			return result;
		}
	}

	public partial class BackupManager
	{
		public unsafe Backup_Manager* manager;

		public bool init_ok;

		public ulong temp_buffer_cap;

		/// <summary>
		/// QueueFull passes this same buffer to Module1.fo and then to backup_manager_queue_full on
		/// every call.
		/// </summary>
		public unsafe char* temp_buffer;

		[return: MarshalAs(UnmanagedType.U1)]
		public unsafe bool QueueFull(string full_file_path, ALNEMEX_COMPRESSION_TYPE type)
		{
			Module1.fo(full_file_path, temp_buffer);
			bool result = Module1.backup_manager_queue_full(manager, temp_buffer, type);
			GC.KeepAlive(this);
			return result;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public unsafe bool QueueVersion(string metadata_path, ALNEMEX_COMPRESSION_TYPE type)
		{
			// The second argument to fq is the first 8 bytes of the native Backup_Manager, read as
			// a long through the manager pointer.
			sbyte* nativeMetadataPath = Module1.fq(metadata_path, *(long*)manager);
			bool result = Module1.backup_manager_queue_version(manager, nativeMetadataPath, type);
			GC.KeepAlive(this);
			return result;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public unsafe bool PostBackupAndFree()
		{
			// The manager is freed and nulled only when post-backup returns true; on false the
			// pointer and native state are kept and false is returned.
			bool result = false;
			if (Module1.backup_manager_post_backup(manager))
			{
				result = true;
				Module1.free_backup_manager(manager);
				manager = null;
			}
			return result;
		}
	}

	public class RestoreAdvanceResult
	{
		public uint filled_size;

		public Stream_Error error;

		/// <summary>
		/// Copies both arguments without checks.
		/// </summary>
		public RestoreAdvanceResult(uint arg_read_size, Stream_Error arg_error)
		{
			filled_size = arg_read_size;
			error = arg_error;
		}
	}

	public partial class RestoreStream
	{
		public unsafe Local_Restore_Ctx* internal_ctx;

		public ulong target_file_size;

		public string Hash;

		public string ChainGuid;

		public ALNEMEX_HASH_TYPE hash_type;

		public string SuggestedPath;

		public unsafe void FreeHeldResourcesAndInvalidateObject()
		{
			// The null check allows repeated calls: the first call frees and nulls internal_ctx,
			// and later calls find null and only assign null again.
			if (internal_ctx != null)
			{
				Module1.free_local_restore_ctx(internal_ctx);
			}
			internal_ctx = null;
		}
	}

	public partial class SQLBackupStream
	{
		public unsafe SQL_Backup_Stream* stream;

		public int version;

		public ulong bytes_to_read_from_disk;

		public ulong real_length;

		public string databaseBackupGuid;

		public string instance_name;

		public string component_name;

		public bool CanSetCompression;

		public bool contains_retryable_error;

		public bool contains_fatal_error;

		public bool contains_undefined_error;

		public BACKUP_ERROR prepare_error;

		public Stream_Error stream_error;

		public string error_description;

		public unsafe void TerminateFailed()
		{
			Module1.terminate_sql_backup_fail(stream);
			Module1.free_sql_backup_stream(stream);
			GC.KeepAlive(this);
		}

		public unsafe BackupStreamAdvanceResult Read(void* memory, uint read_size)
		{
			// Same order as BackupStream.AdvanceStream: the compression flag is cleared before the
			// native read, and UpdateFields runs after it returns.
			CanSetCompression = false;
			BackupStreamAdvanceResult result = new BackupStreamAdvanceResult(Module1.read_from_sql_stream(stream, memory, read_size));
			UpdateFields();
			return result;
		}
	}

	public partial class SQLBackupManager
	{
		public unsafe SQL_Backup_Manager* manager;

		public List<SQLBackupStream> streams;

		public unsafe SQLBackupManager()
		{
			manager = null;
			// streams starts null and the constructor never creates a list, so code that reads it
			// must handle null.
			streams = null;
			manager = Module1.sql_backup_manager_init();
			GC.KeepAlive(this);
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public unsafe bool QueueFullBackup(string InstanceName, string DatabaseName, ALNEMEX_COMPRESSION_TYPE compression_type)
		{
			// Each name goes to Module1.fq with a single argument, database first; Module1.it then
			// receives manager, instance, database and the compression type in that order.
			sbyte* database = Module1.fq(DatabaseName);
			sbyte* instance = Module1.fq(InstanceName);
			bool result = Module1.it(manager, instance, database, compression_type);
			GC.KeepAlive(this);
			return result;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public unsafe bool PostBackup()
		{
			bool result = Module1.iw(manager);
			GC.KeepAlive(this);
			return result;
		}

		public unsafe void Free()
		{
			// Frees the native manager and nulls the pointer, so this wrapper no longer refers to
			// released memory.
			Module1.sql_backup_manager_free(manager);
			manager = null;
		}
	}

	public class CLR_Bg_Random_State
	{
		/// <summary>
		/// Two 8-byte fields total 16 bytes, the same as the declared Size of the native
		/// Bg_Random_State.
		/// </summary>
		public ulong state;

		public ulong inc;
	}

	public partial class AlnemexHasher
	{
		public unsafe Alnemex_Streaming_Hash* context;

		/// <summary>
		/// Forwards the data pointer and length unchanged.
		/// </summary>
		public unsafe void Feed(void* data, ulong len)
		{
			Module1.alnemex_feed_hash_stream(context, data, len);
			GC.KeepAlive(this);
		}
	}

	public partial class Helpers
	{
		public static unsafe void InitUSNNativeLibrary(string log_file_path)
		{
			// StringToHGlobalAnsi makes a null-terminated ANSI copy in unmanaged memory; it is
			// freed right after init_alnemex_usn_library returns, so the pointer is valid only
			// during that call.
			System.IntPtr logFilePathHGlobal = Marshal.StringToHGlobalAnsi(log_file_path);
			sbyte* ansiLogFilePath = (sbyte*)(void*)logFilePathHGlobal;
			Module1.init_alnemex_usn_library(ansiLogFilePath);
			Marshal.FreeHGlobal((System.IntPtr)((void*)ansiLogFilePath));
		}

		public static ulong get_cloud_transfer_size()
		{
			// Fixed value equal to 6 × 1024 × 1024, independent of any state or argument.
			return 6291456UL;
		}

		/// <summary>
		/// The enable and disable helpers below come in pairs; each forwards to one native call
		/// with no arguments and returns nothing.
		/// </summary>
		public static void enable_restore_write_contiunity_checker()
		{
			Module1.alnemex_debug_enable_restore_write_contiunity();
		}

		public static void disable_restore_write_contiunity_checker()
		{
			Module1.alnemex_debug_disable_restore_write_contiunity();
		}

		public static void emit_usn_reasons()
		{
			Module1.alnemex_debug_enable_emit_change_extents_with_flags();
		}

		public static void do_not_emit_usn_reasons()
		{
			Module1.alnemex_debug_disable_emit_change_extents_with_flags();
		}

		public static void enable_change_analyzer()
		{
			Module1.alnemex_debug_enable_change_analyzer_for_various_scenarios();
		}

		public static void disable_change_analyzer()
		{
			Module1.alnemex_debug_disable_change_analyzer_for_various_scenarios();
		}

		// not supported
		public static unsafe ulong compress_lz4(void* src, void* dst, ulong src_size, ulong dst_size)
		{
			// Returns 0 for any arguments and reads or writes neither buffer; the three methods
			// below behave the same way.
			return 0UL;
		}

		// not supported
		public static unsafe ulong compress_zstd(void* src, void* dst, ulong src_size, ulong dst_size)
		{
			return 0UL;
		}

		// not supported
		public static unsafe ulong decompress_lz4(void* src, void* dst, ulong src_size, ulong dst_size)
		{
			return 0UL;
		}

		// not supported
		public static unsafe ulong decompress_zstd(void* src, void* dst, ulong src_size, ulong dst_size)
		{
			return 0UL;
		}

		public static void restart_journal([MarshalAs(UnmanagedType.U2)] char volume_letter)
		{
			// The cast keeps only the low 8 bits of the UTF-16 char in an unchecked context: 'C'
			// (67) passes as 67, while 'é' (233) wraps to -23.
			Module1.alnemex_restart_journal((sbyte)volume_letter);
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public static bool CheckRangeTracking([MarshalAs(UnmanagedType.U2)] char volume)
		{
			// volume is narrowed to sbyte in the same way as in restart_journal.
			return Module1.alnemex_check_range_tracking_enabled((sbyte)volume);
		}

		public static int CheckAndDumpLeaks()
		{
			// Returns the native int unchanged.
			return Module1.alnemex_library_check_leaks();
		}

		public static void PushLeakContext()
		{
			// PushLeakContext and PopLeakContext each forward to a single native call with no
			// arguments.
			Module1.push_leak_context();
		}

		public static void PopLeakContext()
		{
			Module1.pop_leak_context();
		}
	}
}
namespace b
{

	/// <summary>
	/// Serializable exception with a message and an optional inner exception; the protected
	/// constructor lets serialization rebuild it.
	/// </summary>
	[Serializable]
	internal class ModuleLoadException : Exception
	{
		protected ModuleLoadException(SerializationInfo info, StreamingContext context) : base(info, context)
		{
		}

		public ModuleLoadException(string message, Exception innerException) : base(message, innerException)
		{
		}

		public ModuleLoadException(string message) : base(message)
		{
		}

		public const string Nested = "A nested exception occurred after the primary exception that caused the C++ module to fail to load.\n";
	}

	[Serializable]
	internal class ModuleLoadExceptionHandlerException : ModuleLoadException
	{
		protected ModuleLoadExceptionHandlerException(SerializationInfo info, StreamingContext context) : base(info, context)
		{
			// Reads back the value that GetObjectData stores under the "NestedException" key, so a
			// serialization round trip keeps the nested exception.
			NestedException = (Exception)info.GetValue("NestedException", typeof(Exception));
			GC.KeepAlive(this);
		}

		public ModuleLoadExceptionHandlerException(string message, Exception innerException, Exception nestedException) : base(message, innerException)
		{
			NestedException = nestedException;
		}

		public Exception NestedException
		{
			get
			{
				return nestedException;
			}
			set
			{
				nestedException = value;
			}
		}

		/// <summary>
		/// Fills formatString with the type as {0}, the message as {1}, the inner text as {2} and
		/// the nested text as {3}; each null becomes an empty string. Example: with no inner or
		/// nested exception, both marker sections still appear, with empty bodies.
		/// </summary>
		public override string ToString()
		{
			string innerExceptionText;
			if (InnerException != null)
			{
				innerExceptionText = InnerException.ToString();
			}
			else
			{
				innerExceptionText = string.Empty;
			}
			string nestedExceptionText;
			if (NestedException != null)
			{
				nestedExceptionText = NestedException.ToString();
			}
			else
			{
				nestedExceptionText = string.Empty;
			}
			string formatted = string.Format(formatString, new object[]
			{
				GetType(),
				(Message != null) ? Message : string.Empty,
				(innerExceptionText != null) ? innerExceptionText : string.Empty,
				(nestedExceptionText != null) ? nestedExceptionText : string.Empty
			});
			GC.KeepAlive(this);
			return formatted;
		}

		/// <summary>
		/// Base data is written first, then the nested exception under the same key the
		/// deserialization constructor reads.
		/// </summary>
		[SecurityCritical]
		public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			base.GetObjectData(info, context);
			info.AddValue("NestedException", NestedException, typeof(Exception));
			GC.KeepAlive(this);
		}

		private const string formatString = "\n{0}: {1}\n--- Start of primary exception ---\n{2}\n--- End of primary exception ---\n\n--- Start of nested exception ---\n{3}\n--- End of nested exception ---\n";

		private Exception nestedException;
	}

	/// <summary>
	/// A stack of handlers that run when the app domain unloads or the process exits; the static
	/// field below creates the only instance.
	/// </summary>
	internal class ModuleUninitializer : Stack
	{
		/// <summary>
		/// Declared before _ModuleUninitializer, and static fields initialize in textual order, so
		/// the lock object exists before the singleton is built.
		/// </summary>
		private static object @lock = new object();

		[SecuritySafeCritical]
		private ModuleUninitializer()
		{
			// One delegate is subscribed to both DomainUnload and ProcessExit.
			EventHandler handler = new EventHandler(SingletonDomainUnload);
			AppDomain.CurrentDomain.DomainUnload += handler;
			AppDomain.CurrentDomain.ProcessExit += handler;
		}

		[SecuritySafeCritical]
		internal void AddHandler(EventHandler handler)
		{
			bool lockTaken = false;
			// PrepareConstrainedRegions marks the following try/finally as a constrained execution
			// region, so the finally that releases the lock is prepared ahead of time.
			PrepareConstrainedRegions();
			try
			{
				PrepareConstrainedRegions();
				// The ref argument records whether the lock was actually taken, so the finally block
				// exits only a lock it holds.
				Monitor.Enter(@lock, ref lockTaken);
				// PrepareDelegate prepares the handler in advance, so it can be invoked during
				// unload without being compiled then.
				PrepareDelegate(handler);
				Push(handler);
			}
			finally
			{
				if (lockTaken)
				{
					Monitor.Exit(@lock);
				}
			}
		}

		[PrePrepareMethod]
		[SecurityCritical]
		private void SingletonDomainUnload(object source, EventArgs arguments)
		{
			bool lockTaken = false;
			PrepareConstrainedRegions();
			try
			{
				PrepareConstrainedRegions();
				Monitor.Enter(@lock, ref lockTaken);
				// Stack enumeration starts at the top, so handlers run in reverse order of
				// AddHandler calls: if A is added and then B, B runs first.
				foreach (EventHandler handler in this)
				{
					handler(source, arguments);
				}
			}
			finally
			{
				if (lockTaken)
				{
					Monitor.Exit(@lock);
				}
			}
		}

		internal static ModuleUninitializer _ModuleUninitializer = new ModuleUninitializer();
	}
}

/// <summary>
/// Each opaque struct declares only its total size through StructLayout Size and has a single
/// private field, so managed code reserves the right amount of memory and reaches the contents
/// through pointers.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 36)]
[UnsafeValueType]
[NativeCppClass]
internal struct NativeBlock36
{
	private long le;
}

[StructLayout(LayoutKind.Sequential, Size = 47)]
[UnsafeValueType]
[NativeCppClass]
internal struct NativeBlock47
{
	private long lb;
}

[StructLayout(LayoutKind.Sequential, Size = 20)]
[NativeCppClass]
internal struct NativeBlock20
{
	private int lj;
}

[StructLayout(LayoutKind.Sequential, Size = 28)]
[NativeCppClass]
internal struct NativeBlock28
{
	private int ky;
}

[StructLayout(LayoutKind.Sequential, Size = 12)]
[NativeCppClass]
internal struct NativeBlock12
{
	private int li;
}

[StructLayout(LayoutKind.Sequential, Size = 24)]
[NativeCppClass]
internal struct NativeBlock24Aligned
{
	private long lk;
}

[StructLayout(LayoutKind.Sequential, Size = 24)]
[NativeCppClass]
internal struct NativeBlock24Packed
{
	private long jv;
}

/// <summary>
/// Members with no explicit value take the previous value plus one, so R_FILE_SIZE_SET_TO_ZERO is
/// 1073741828 and F_FILE_DELETED is 18446744071562067981.
/// </summary>
public enum BACKUP_ERROR : ulong
{
	NONE,
	F_FILE_USN_STARTING_POINT_OUT_OF_LIMIT_CANT_REACH = 18446744071562067969UL,
	R_FILE_DID_NOT_CHANGE_SINCE_LAST_BACKUP = 1073741827UL,
	R_FILE_SIZE_SET_TO_ZERO,
	R_INITIAL_FILE_SIZE_WAS_LESS_THAN_THRESHOLD,
	R_FILE_RESIZE_CAUSED_CHANGES_TO_BE_OMITTED,
	U_INTERNAL_USN_PARSER_ERROR = 536870919UL,
	U_UNABLE_TO_SETUP_STREAM,
	R_FILES_DO_NOT_RESIDE_IN_SAME_VOLUME = 1073741833UL,
	F_LAST_CHANGE_WAS_OUT_OF_REACH_DUE_TO_FILE_SIZE = 18446744071562067978UL,
	U_HARD_ASSERT = 536870923UL,
	F_FILE_RENAMED_OR_MOVED = 18446744071562067980UL,
	F_FILE_DELETED,
	R_ONE_OF_THE_SQL_FILE_HAS_NOT_BEEN_CHANGED = 1073741838UL,
	R_VSS_ERROR,
	R_COULDNT_OPEN_FILE,
	R_DATABASE_NOT_FOUND,
	U_INTERNAL_ERROR = 536870930UL,
	U_DATABASE_HAS_NO_FILE,
	F_JOURNAL_NOT_READY_FOR_BACKUP = 18446744071562067988UL
}

[StructLayout(LayoutKind.Sequential, Size = 64)]
[NativeCppClass]
internal struct BG_Arena
{
	private long kj;
}

[StructLayout(LayoutKind.Sequential, Size = 32)]
[NativeCppClass]
internal struct Backup_Chains
{
	private long kz;
}

/// <summary>
/// QueueVersion reads the first 8 bytes of this 96-byte block as a long.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 96)]
[UnsafeValueType]
[NativeCppClass]
public struct Backup_Manager
{
	private long jl;
}

[StructLayout(LayoutKind.Sequential, Size = 272)]
[UnsafeValueType]
[NativeCppClass]
public struct Backup_Metadata
{
	private long jp;
}

[StructLayout(LayoutKind.Sequential, Size = 280)]
[NativeCppClass]
[UnsafeValueType]
internal struct Backup_Metadata_With_Local_Path
{
	private long ku;
}

/// <summary>
/// Native type that BackupStream.stream points at.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 2624)]
[UnsafeValueType]
[NativeCppClass]
public struct Backup_Stream
{
	private long jk;
}

[StructLayout(LayoutKind.Sequential, Size = 16)]
[NativeCppClass]
public struct Backup_Stream_Advance_Result
{
	private long je;
}

[StructLayout(LayoutKind.Sequential, Size = 16)]
[UnsafeValueType]
[NativeCppClass]
internal struct Bg_Guid
{
	private int jh;
}

[StructLayout(LayoutKind.Sequential, Size = 608)]
[UnsafeValueType]
[NativeCppClass]
internal struct Bg_Log_Thread_Settings
{
	private long kh;
}

/// <summary>
/// Same 16-byte size as the two ulong fields of CLR_Bg_Random_State.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 16)]
[NativeCppClass]
[UnsafeValueType]
internal struct Bg_Random_State
{
	private long jw;
}

[StructLayout(LayoutKind.Sequential, Size = 80)]
[NativeCppClass]
[UnsafeValueType]
internal struct Bg_Worker_Queue
{
	private long ki;
}

[StructLayout(LayoutKind.Sequential, Size = 16)]
[NativeCppClass]
internal struct Binary_File_Chain_Path_Version_Tuple
{
	private long ks;
}

[StructLayout(LayoutKind.Sequential, Size = 32)]
[NativeCppClass]
public struct Binary_File_Chain_With_Paths
{
	private long jf;
}

[StructLayout(LayoutKind.Sequential, Size = 56)]
[NativeCppClass]
[UnsafeValueType]
public struct Chain_Grouped_Backups
{
	private long jt;
}

[StructLayout(LayoutKind.Sequential, Size = 64)]
[NativeCppClass]
internal struct EHExceptionRecord
{
	private long lr;
}

[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal struct ICLRRuntimeHost
{
	private long lv;
}

[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal struct ICorRuntimeHost
{
	private long lw;
}

[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal struct IUnknown
{
	private long kb;
}

[StructLayout(LayoutKind.Sequential, Size = 16)]
[NativeCppClass]
internal struct Local_Restore_Advance_Result
{
	private long lo;
}

/// <summary>
/// Native type behind RestoreStream.internal_ctx.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 320)]
[NativeCppClass]
[UnsafeValueType]
public struct Local_Restore_Ctx
{
	private long jm;
}

[StructLayout(LayoutKind.Sequential, Size = 1084)]
[UnsafeValueType]
[NativeCppClass]
internal struct Metadata_SQL_VSS_Identifier
{
	private int jy;
}

/// <summary>
/// Backed by ushort; values run from 0 for none to 3 for INVALID, in declaration order.
/// </summary>
public enum ALNEMEX_COMPRESSION_TYPE : ushort
{
	none,
	Lz4,
	Zstd,
	INVALID
}

/// <summary>
/// Values run from 0 for BLAKE3 to 5 for NONE.
/// </summary>
public enum ALNEMEX_HASH_TYPE : ushort
{
	BLAKE3,
	MEOW,
	Xxh128,
	Xxh64,
	Xxh32,
	NONE
}

/// <summary>
/// Type of VSS_SQL_Restore_Manager.error_enum; NONE is 0.
/// </summary>
public enum ALNEMEX_VSS_SQL_RESTORE_ERROR : ushort
{
	NONE,
	NO_SQL_WRITER_IN_SYSTEM,
	INTERNAL_VSS,
	CANT_LOAD_METADATA,
	UNKNOWN_ERROR
}

/// <summary>
/// Explicit layout places the single int at offset 0 within a 32-byte block.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 32)]
[NativeCppClass]
[UnsafeValueType]
internal struct Alnemex_Hash_256
{
	[FieldOffset(0)]
	private int jq;
}

[StructLayout(LayoutKind.Sequential, Size = 1112)]
[UnsafeValueType]
[NativeCppClass]
public struct Alnemex_SQL_VSS_Database_Information
{
	private long jg;
}

/// <summary>
/// Native type behind AlnemexHasher.context.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 1968)]
[UnsafeValueType]
[NativeCppClass]
public struct Alnemex_Streaming_Hash
{
	private long ju;
}

[StructLayout(LayoutKind.Sequential, Size = 6128)]
[UnsafeValueType]
[NativeCppClass]
internal struct Alnemex_VSS_Context
{
	private long lm;
}

/// <summary>
/// Native type that VSS_SQL_Restore_Manager.ctx points at.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 560)]
[UnsafeValueType]
[NativeCppClass]
public struct Alnemex_VSS_SQL_Restore_Ctx
{
	private long ji;
}

/// <summary>
/// Numbering starts at 1, so FATAL is 1, RETRYABLE is 2 and UNDEFINED is 3, and no member has the
/// value 0 that a default-initialized variable holds.
/// </summary>
public enum PREPARE_BACKUP_ERROR_TYPE
{
	FATAL = 1,
	RETRYABLE,
	UNDEFINED
}

[StructLayout(LayoutKind.Sequential, Size = 200)]
[UnsafeValueType]
[NativeCppClass]
internal struct Restore_Ctx
{
	private long kp;
}

[StructLayout(LayoutKind.Sequential, Size = 1184)]
[UnsafeValueType]
[NativeCppClass]
public struct SQL_Backup_Ctx
{
	private long jr;
}

[StructLayout(LayoutKind.Sequential, Size = 320)]
[UnsafeValueType]
[NativeCppClass]
internal struct SQL_Backup_Item
{
	private long kx;
}

/// <summary>
/// Native type behind SQLBackupManager.manager.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 144)]
[UnsafeValueType]
[NativeCppClass]
public struct SQL_Backup_Manager
{
	private long jo;
}

/// <summary>
/// Native type behind SQLBackupStream.stream.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 4496)]
[UnsafeValueType]
[NativeCppClass]
public struct SQL_Backup_Stream
{
	private long jn;
}

[StructLayout(LayoutKind.Sequential, Size = 40)]
[UnsafeValueType]
[NativeCppClass]
public struct SQL_Chain
{
	private long js;
}

[StructLayout(LayoutKind.Sequential, Size = 32)]
[NativeCppClass]
internal struct SQL_Chains
{
	private long lg;
}
