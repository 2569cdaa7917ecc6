/*
 * Declares the engine's exports as Cdecl platform-invoke entry points, plus helpers that move
 * strings and one managed object across the boundary. Strings reach the engine three ways: fq
 * makes a UTF-8 copy on the COM task heap that iy releases, ToNative makes a NUL-terminated UTF-8
 * byte array that callers pin for one call, and fo writes UTF-16 into a caller's char buffer.
 * ToManaged turns the engine's UTF-8 pointers, read from the view structs, back into strings. agj,
 * agk and agl share the ManagedValueHandle slot.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;

/// <summary>
/// Entry points of the USN backup engine (alnemex_image_lib) that the BraleLix classes call, and
/// the string helpers that hand managed strings to it.
/// </summary>
internal partial class Module1
{
	/// <summary>
	/// Every import in this file binds to this one library name, so changing it retargets all of
	/// them at once.
	/// </summary>
	private const string EngineLibrary = "alnemex_image_lib.dll";

	[DllImport(EngineLibrary, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern void init_alnemex_usn_library(sbyte* p0);

	[DllImport(EngineLibrary, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern void push_leak_context();

	[DllImport(EngineLibrary, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern void pop_leak_context();

	/// <summary>
	/// The debug switches come in enable and disable pairs that take no arguments and return
	/// nothing.
	/// </summary>
	[DllImport(EngineLibrary, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern void alnemex_debug_enable_restore_write_contiunity();

	[DllImport(EngineLibrary, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern void alnemex_debug_disable_restore_write_contiunity();

	[DllImport(EngineLibrary, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern void alnemex_debug_enable_emit_change_extents_with_flags();

	[DllImport(EngineLibrary, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern void alnemex_debug_disable_emit_change_extents_with_flags();

	[DllImport(EngineLibrary, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern void alnemex_debug_enable_change_analyzer_for_various_scenarios();

	[DllImport(EngineLibrary, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern void alnemex_debug_disable_change_analyzer_for_various_scenarios();

	[DllImport(EngineLibrary, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern int alnemex_init_all_journals(byte* results, int capacity);

	/// <summary>
	/// U1 marshals the return as one byte, as a C bool is, rather than as the four-byte Win32 BOOL
	/// that bool gets by default. The same holds for every import marked this way.
	/// </summary>
	[DllImport(EngineLibrary, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static extern bool alnemex_check_range_tracking_enabled(sbyte p0);

	[DllImport(EngineLibrary, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern void alnemex_restart_journal(sbyte p0);

	/// <summary>
	/// A context from init is fed any number of buffers by pointer and byte length, then ended with
	/// a caller buffer and its size. AlnemexHasher.End passes an 80-byte stack buffer and drops its
	/// context pointer afterwards.
	/// </summary>
	[DllImport(EngineLibrary, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern Alnemex_Streaming_Hash* alnemex_init_hash_stream(ALNEMEX_HASH_TYPE p0);

	[DllImport(EngineLibrary, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern void alnemex_feed_hash_stream(Alnemex_Streaming_Hash* p0, void* p1, ulong p2);

	[DllImport(EngineLibrary, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern void alnemex_end_hash_stream(Alnemex_Streaming_Hash* p0, sbyte* p1, ulong p2);

	[DllImport(EngineLibrary, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern Backup_Metadata* load_backup_metadata(sbyte* p0);

	[DllImport(EngineLibrary, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern Backup_Manager* init_backup_manager();

	/// <summary>
	/// Unlike queue_version, which takes a UTF-8 path (sbyte*), queue_full takes a UTF-16 path
	/// (char*), the form that fo writes into a char buffer.
	/// </summary>
	[DllImport(EngineLibrary, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static extern bool backup_manager_queue_full(Backup_Manager* p0, char* p1, ALNEMEX_COMPRESSION_TYPE p2);

	[DllImport(EngineLibrary, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static extern bool backup_manager_queue_version(Backup_Manager* p0, sbyte* p1, ALNEMEX_COMPRESSION_TYPE p2);

	/// <summary>
	/// Returns an array of stream pointers and writes its length through p1; BackupManager.Submit
	/// wraps entries 0 to count-1.
	/// </summary>
	[DllImport(EngineLibrary, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern Backup_Stream** backup_manager_submit(Backup_Manager* p0, ulong* p1);

	[DllImport(EngineLibrary, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static extern bool backup_manager_post_backup(Backup_Manager* p0);

	[DllImport(EngineLibrary, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern void free_backup_manager(Backup_Manager* p0);

	/// <summary>
	/// The length here is a ulong, while read_from_sql_stream takes a uint, so one SQL read is
	/// limited to 4294967295 bytes.
	/// </summary>
	[DllImport(EngineLibrary, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern Backup_Stream_Advance_Result read_backup_stream(Backup_Stream* p0, void* p1, ulong p2);

	[DllImport(EngineLibrary, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern void set_backup_stream_compression(Backup_Stream* p0, ALNEMEX_COMPRESSION_TYPE p1);

	[DllImport(EngineLibrary, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern void stream_enable_real_file_hash(Backup_Stream* p0);

	[DllImport(EngineLibrary, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern void stream_disable_real_file_hash(Backup_Stream* p0);

	[DllImport(EngineLibrary, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern void terminate_backup_fail(Backup_Stream* p0);

	[DllImport(EngineLibrary, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern void free_backup_stream(Backup_Stream* p0);

	[DllImport(EngineLibrary, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern Local_Restore_Ctx* prepare_local_restore(sbyte* p0, sbyte* p1);

	[DllImport(EngineLibrary, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern Local_Restore_Advance_Result advance_local_restore(Local_Restore_Ctx* p0, void* p1, ulong p2);

	[DllImport(EngineLibrary, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern void free_local_restore_ctx(Local_Restore_Ctx* p0);

	[DllImport(EngineLibrary, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern SQL_Backup_Manager* sql_backup_manager_init();

	/// <summary>
	/// EntryPoint gives the exported name, so the binding does not depend on the managed method
	/// name; the same holds for the post_backup import below.
	/// </summary>
	[DllImport(EngineLibrary, EntryPoint = "sql_backup_manager_queue_full", CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static extern bool it(SQL_Backup_Manager* p0, sbyte* p1, sbyte* p2, ALNEMEX_COMPRESSION_TYPE p3);

	[DllImport(EngineLibrary, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static extern bool sql_backup_manager_queue_version(SQL_Backup_Manager* p0, sbyte* p1, ALNEMEX_COMPRESSION_TYPE p2);

	[DllImport(EngineLibrary, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern SQL_Backup_Stream** sql_backup_manager_submit(SQL_Backup_Manager* p0, ulong* p1);

	[DllImport(EngineLibrary, EntryPoint = "sql_backup_manager_post_backup", CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static extern bool iw(SQL_Backup_Manager* p0);

	[DllImport(EngineLibrary, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern void sql_backup_manager_free(SQL_Backup_Manager* p0);

	[DllImport(EngineLibrary, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern Backup_Stream_Advance_Result read_from_sql_stream(SQL_Backup_Stream* p0, void* p1, uint p2);

	[DllImport(EngineLibrary, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static extern bool terminate_sql_backup_success(SQL_Backup_Stream* p0, sbyte* p1);

	[DllImport(EngineLibrary, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern void terminate_sql_backup_fail(SQL_Backup_Stream* p0);

	[DllImport(EngineLibrary, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern void free_sql_backup_stream(SQL_Backup_Stream* p0);

	[DllImport(EngineLibrary, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern Alnemex_SQL_VSS_Database_Information* alnemex_get_sql_databases(ulong* p0);

	[DllImport(EngineLibrary, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern void* load_sql_version(sbyte* p0);

	/// <summary>
	/// Returns an array of restore contexts and writes its length through p2. Each element has the
	/// type that RestoreStream.FromNative reads.
	/// </summary>
	[DllImport(EngineLibrary, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern Local_Restore_Ctx** prepare_sql_restore(sbyte* p0, sbyte* p1, ulong* p2);

	[DllImport(EngineLibrary, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern Alnemex_VSS_SQL_Restore_Ctx* create_vss_restore_context();

	/// <summary>
	/// p2 is the shared length of the two string arrays p3 and p4, as queue_alternate_path builds
	/// them.
	/// </summary>
	[DllImport(EngineLibrary, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static extern bool vss_restore_queue(Alnemex_VSS_SQL_Restore_Ctx* p0, sbyte* p1, ulong p2, sbyte** p3, sbyte** p4);

	/// <summary>
	/// The bool argument is also marshalled as one byte, matching the U1 returns.
	/// </summary>
	[DllImport(EngineLibrary, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern void vss_restore_report(Alnemex_VSS_SQL_Restore_Ctx* p0, sbyte* p1, sbyte* p2, [MarshalAs(UnmanagedType.U1)] bool p3);

	[DllImport(EngineLibrary, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static extern bool apply_vss_restore(Alnemex_VSS_SQL_Restore_Ctx* p0);

	[DllImport(EngineLibrary, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static extern bool complete_vss_restore_ctx(Alnemex_VSS_SQL_Restore_Ctx* p0);

	[DllImport(EngineLibrary, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern void release_vss_context(Alnemex_VSS_SQL_Restore_Ctx* p0);

	// The engine's own file, arena, string and array routines and the native side of the C++/CLI
	// module's start-up that BraleLix/src/Module1.cs names; they were linked into the original module
	// with the engine. Nothing built calls them, and the engine's stand-in does not export them.
	internal static bool xj, xl, xo, xr, ph;
	internal static int xm;
	internal static ulong zm;
	internal unsafe static delegate*<void>* zl, zp;
	internal static uint __scrt_native_dllmain_reason;
	internal static __scrt_native_startup_state __scrt_current_native_startup_state;

	/// <summary>
	/// The imports from here on carry no SuppressUnmanagedCodeSecurity attribute, unlike those
	/// above.
	/// </summary>
	[DllImport(EngineLibrary, CallingConvention = CallingConvention.Cdecl)]
	internal unsafe static extern ulong utf8nlen(sbyte* p0, ulong p1);

	[DllImport(EngineLibrary, CallingConvention = CallingConvention.Cdecl)]
	internal unsafe static extern void ada(NativeBlock24L* p0, ulong p1, int p2, sbyte* p3);

	[DllImport(EngineLibrary, CallingConvention = CallingConvention.Cdecl)]
	internal unsafe static extern IO_Result write__file(File* p0, void* p1, ulong p2, long p3, Async_IO_Handle* p4);

	[DllImport(EngineLibrary, CallingConvention = CallingConvention.Cdecl)]
	internal unsafe static extern IO_Result read__file(File* p0, void* p1, ulong p2, long p3, Async_IO_Handle* p4);

	/// <summary>
	/// Both overloads bind to the same export. The engine receives only a pointer, so the overload
	/// chosen decides whether it gets UTF-8 bytes or UTF-16 code units.
	/// </summary>
	[DllImport(EngineLibrary, CallingConvention = CallingConvention.Cdecl)]
	internal unsafe static extern File open_file__raw(sbyte* p0, File_Open_Flags p1, File_Access_Flags p2, File_Share_Flags p3, File_Extra_Flags p4);

	[DllImport(EngineLibrary, CallingConvention = CallingConvention.Cdecl)]
	internal unsafe static extern File open_file__raw(char* p0, File_Open_Flags p1, File_Access_Flags p2, File_Share_Flags p3, File_Extra_Flags p4);

	[DllImport(EngineLibrary, CallingConvention = CallingConvention.Cdecl)]
	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static extern bool delete_file(sbyte* p0);

	[DllImport(EngineLibrary, CallingConvention = CallingConvention.Cdecl)]
	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static extern bool dump_file(sbyte* p0, void* p1, ulong p2);

	[DllImport(EngineLibrary, CallingConvention = CallingConvention.Cdecl)]
	internal unsafe static extern BG_Arena* bg_arena_init_sized(ulong p0, ulong p1);

	[DllImport(EngineLibrary, CallingConvention = CallingConvention.Cdecl)]
	internal unsafe static extern void __ehvec_dtor(void* p0, ulong p1, ulong p2, delegate*<void*, void> p3);

	[DllImport(EngineLibrary, CallingConvention = CallingConvention.Cdecl)]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static extern bool afc();

	[DllImport(EngineLibrary, CallingConvention = CallingConvention.Cdecl)]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static extern bool afd();

	[DllImport(EngineLibrary, CallingConvention = CallingConvention.Cdecl)]
	internal static extern void afg();

	[DllImport(EngineLibrary, CallingConvention = CallingConvention.Cdecl)]
	internal unsafe static extern void afu(LanguageSupport* p0);

	[DllImport(EngineLibrary, CallingConvention = CallingConvention.Cdecl)]
	internal static extern void afx();

	[DllImport(EngineLibrary, CallingConvention = CallingConvention.Cdecl)]
	internal static extern void _app_exit_callback();

	[DllImport(EngineLibrary, CallingConvention = CallingConvention.Cdecl)]
	internal static extern void _exit_callback();

	/// <summary>
	/// Keeps value under ManagedValueHandle, which GetStoredValue reads as a GC handle.
	/// </summary>
	internal unsafe static void agj(object value)
	{
		// Each call allocates a new Normal handle, which keeps value from being collected, and
		// overwrites the slot. agl frees only the handle currently stored.
		ManagedValueHandle = GCHandle.ToIntPtr(GCHandle.Alloc(value)).ToPointer();
	}

	internal unsafe static object agk()
	{
		// An empty slot gives null without touching GCHandle. Otherwise the pointer is turned back
		// into the handle and its object is returned.
		return ManagedValueHandle == null ? null : GCHandle.FromIntPtr(new IntPtr(ManagedValueHandle)).Target;
	}

	internal unsafe static void agl()
	{
		// Clearing the slot after freeing makes a second call do nothing and makes agk return null
		// afterwards.
		if (ManagedValueHandle != null)
		{
			GCHandle.FromIntPtr(new IntPtr(ManagedValueHandle)).Free();
			ManagedValueHandle = null;
		}
	}

	/// <summary>
	/// Copies the string and its terminator into a UTF-16 buffer that holds at least its length
	/// plus one.
	/// </summary>
	internal unsafe static void fo(string source, char* target)
	{
		// Copies UTF-16 code units one by one with no bounds check and writes Length + 1 chars, so
		// "ab" writes 'a', 'b', '\0'. A buffer of 32768 chars, as BackupManager allocates, fits
		// strings of up to 32767 chars.
		for (int i = 0; i < source.Length; i++)
		{
			target[i] = source[i];
		}
		target[source.Length] = '\0';
	}

	/// <summary>
	/// A UTF-8 copy of the string for the engine, allocated with the C allocator; the engine call
	/// it is handed to takes it over and frees it.
	/// </summary>
	internal unsafe static sbyte* fq(string source)
	{
		// A null string gives a null pointer. Otherwise the copy is NUL-terminated UTF-8 on the
		// COM task heap, the heap that iy's FreeCoTaskMem releases.
		return (sbyte*)Marshal.StringToCoTaskMemUTF8(source);
	}

	/// <summary>
	/// As fq; the allocator word of the native manager is not needed, the engine frees the copy.
	/// </summary>
	internal unsafe static sbyte* fq(string source, long allocator)
	{
		// The allocator argument is not read, so the result is the same as the one-argument
		// overload's.
		return fq(source);
	}

	internal unsafe static void iy(void* buffer)
	{
		// FreeCoTaskMem does nothing for a null pointer, so the fq result for a null string can be
		// passed here.
		Marshal.FreeCoTaskMem((IntPtr)buffer);
	}

	internal unsafe static string ToManaged(sbyte* text)
	{
		// Reads UTF-8 up to the first zero byte; a null pointer gives null.
		return Marshal.PtrToStringUTF8((IntPtr)text);
	}

	/// <summary>
	/// A NUL-terminated UTF-8 copy for engine calls that only read the string.
	/// </summary>
	internal static byte[] ToNative(string text)
	{
		// Appending "\0" before encoding puts the terminator in the array. "abc" gives 4 bytes,
		// and "é" gives 3: two for the letter, one for NUL. A null text concatenates as empty and
		// gives the single zero byte.
		return System.Text.Encoding.UTF8.GetBytes(text + "\0");
	}
}
