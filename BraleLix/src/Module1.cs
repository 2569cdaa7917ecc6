/*
 * Declares the native entry points the managed layer calls, in the native image library, KERNEL32,
 * ADVAPI32 and the C runtime, and wraps several of them as small helpers that map mutexes,
 * semaphores, atomics, files and virtual memory onto Win32. Loading goes through
 * LoadNativeModuleChecked, which stores a stage message in a GC handle, counts the load in xm and
 * calls afu. On failure it runs exit callbacks and throws ModuleLoadException carrying the last
 * stored message. OnAppDomainUnload, registered by RegisterUnloadEvents, does its exit work at
 * most once until ShutdownSignaled is reset.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;
using b;
using e;
using msclr.interop.details;
using std;
using Exception = b.Exception;

internal partial class Module1
{
	/// <summary>
	/// FixedAddressValueType keeps this static at one address for the app domain, so native code
	/// may hold a pointer to it. OnAppDomainUnload swaps it from 0 to 1, and ResetShutdownFlag puts
	/// it back to 0.
	/// </summary>
	[FixedAddressValueType]
	internal static int ShutdownSignaled;

	/// <summary>
	/// Cleared to its default by ResetUnloadProgress; the other Progress fields follow the same
	/// pattern, each with its own Reset method.
	/// </summary>
	[FixedAddressValueType]
	internal static Progress UnloadProgress;

	[FixedAddressValueType]
	internal static Progress InitProgress;

	/// <summary>
	/// OnAppDomainUnload does nothing while this is 0, and ResetRegistrationCount sets it back to
	/// 0.
	/// </summary>
	[FixedAddressValueType]
	internal static int RegistrationCount;

	[FixedAddressValueType]
	internal static bool IsRegistered;

	[FixedAddressValueType]
	internal static Progress ThreadProgress;

	[FixedAddressValueType]
	internal static Progress ExitProgress;

	/// <summary>
	/// End of the app-domain exit list. _initatexit_app_domain sets it equal to the encoded begin
	/// pointer, which marks the list as empty.
	/// </summary>
	[FixedAddressValueType]
	internal unsafe static delegate*<void>* __onexitend_app_domain;

	/// <summary>
	/// Raw GCHandle value. Null means GetStoredValue has nothing to return, and SetStoredValue
	/// clears it before storing a new value.
	/// </summary>
	[FixedAddressValueType]
	internal unsafe static void* ManagedValueHandle;

	/// <summary>
	/// Number of AcquireLockDepth calls not yet matched by ReleaseLockDepth; it is reset to 0 when
	/// the stored value is first created.
	/// </summary>
	[FixedAddressValueType]
	internal static int LockDepth;

	/// <summary>
	/// Capacity of the app-domain exit list in entries, set to 32 by _initatexit_app_domain.
	/// </summary>
	[FixedAddressValueType]
	internal static ulong __exit_list_size_app_domain;

	/// <summary>
	/// Start of the app-domain exit list, kept encoded with EncodePointer, so it must go through
	/// DecodePointer before it is dereferenced.
	/// </summary>
	[FixedAddressValueType]
	internal unsafe static delegate*<void>* __onexitbegin_app_domain;

	/// <summary>
	/// DecodePointer reverses EncodePointer only within the same process. The reliability contract
	/// declares that the call does not corrupt state and succeeds inside constrained regions.
	/// </summary>
	[DllImport("KERNEL32.dll", EntryPoint = "DecodePointer")]
	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	[SuppressUnmanagedCodeSecurity]
	[SecurityCritical]
	public unsafe static extern void* DecodePointer(void* _Ptr);

	/// <summary>
	/// The value this returns is opaque, not an address, and becomes usable only after
	/// DecodePointer.
	/// </summary>
	[DllImport("KERNEL32.dll", EntryPoint = "EncodePointer")]
	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	[SuppressUnmanagedCodeSecurity]
	[SecurityCritical]
	public unsafe static extern void* EncodePointer(void* _Ptr);

	/// <summary>
	/// This import omits SetLastError, as do the allocation, free and atomic entries, so no
	/// last-error value is captured after them.
	/// </summary>
	[DllImport("alnemex_image_lib.dll", CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern void UseTicketMutex(Ticket_Mutex* p0);

	/// <summary>
	/// SetLastError makes the marshaller save the thread's last Win32 error after the call, where
	/// Marshal.GetLastWin32Error can read it. U1 marshals the bool return as a single byte.
	/// </summary>
	[DllImport("alnemex_image_lib.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static extern bool is_driver_loaded();

	[DllImport("alnemex_image_lib.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern void free_alnemex_storage_cleaner(Alnemex_Storage_Cleaner* p0);

	[DllImport("alnemex_image_lib.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern ulong advance_image_conversion_transmitter(Alnemex_Image_Converter_Transmitter* p0);

	/// <summary>
	/// This import and the reverse UTF-8 to UTF-16 import take a source pointer and length followed
	/// by a destination pointer and capacity. The matching conversion_size imports take only the
	/// source pair.
	/// </summary>
	[DllImport("alnemex_image_lib.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern ulong alnemex_utf16_to_utf8(short* p0, ulong p1, sbyte* p2, ulong p3);

	[DllImport("alnemex_image_lib.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern Disk_Copy_Context* init_disk_copy(int p0, int p1);

	[DllImport("alnemex_image_lib.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern ulong alnemex_utf8_to_utf16_conversion_size(sbyte* p0, ulong p1);

	/// <summary>
	/// The NativeBlock24L argument is a struct passed by value, so the whole block is copied for
	/// the call.
	/// </summary>
	[DllImport("alnemex_image_lib.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern FS_Extension_Search_Result search_extension(sbyte p0, NativeBlock24L p1, sbyte* p2, [MarshalAs(UnmanagedType.U1)] bool p3);

	/// <summary>
	/// Both terminate imports return Terminate_Backup_Result by value, while
	/// free_terminate_backup_result takes a pointer to such a result.
	/// </summary>
	[DllImport("alnemex_image_lib.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern Terminate_Backup_Result terminate_backup_success(Backup_Stream* p0, sbyte* p1);

	[DllImport("alnemex_image_lib.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern void free_local_mass_file_restore_context(Local_Mass_File_Restore_Context* p0);

	[DllImport("alnemex_image_lib.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern void free_image_validation_context(Image_Validation_Context* p0);

	[DllImport("alnemex_image_lib.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern void free_disk_copy_context(Disk_Copy_Context* p0);

	/// <summary>
	/// Declared against the native image library rather than KERNEL32, so the entry is resolved
	/// from that library when first called.
	/// </summary>
	[DllImport("alnemex_image_lib.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern int WideCharToMultiByte(uint p0, uint p1, char* p2, int p3, sbyte* p4, int p5, sbyte* p6, int* p7);

	[DllImport("alnemex_image_lib.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern uint get_driver_version();

	[DllImport("alnemex_image_lib.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern ulong feed_restore_reciever_pipe(Image_Restore_Reciever_Pipe* p0, void* p1, long p2);

	[DllImport("alnemex_image_lib.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern void free_volume_copy_context(Volume_Copy_Context* p0);

	[DllImport("alnemex_image_lib.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern void free_image_file_converter_transmitter(Alnemex_Image_Converter_Transmitter* p0);

	/// <summary>
	/// The clean-target initializers take Backup_Context by value and report success as a one-byte
	/// bool.
	/// </summary>
	[DllImport("alnemex_image_lib.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static extern bool init_restore_target_clean_mbr_bootable(Restore_Operation* p0, Backup_Context p1, int p2, sbyte p3, ulong p4);

	/// <summary>
	/// AllocateBlock stores this result directly in a handle, and the NativeFree imports release
	/// it.
	/// </summary>
	[DllImport("alnemex_image_lib.dll", CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern void* NativeAllocate(ulong p0);

	[DllImport("alnemex_image_lib.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern Terminate_Backup_Result terminate_backup_failed(Backup_Stream* p0);

	[DllImport("alnemex_image_lib.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static extern bool init_restore_target_clean_gpt_bootable(Restore_Operation* p0, Backup_Context p1, long p2, int p3, sbyte p4, ulong p5);

	[DllImport("alnemex_image_lib.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern ulong advance_volume_copy(Volume_Copy_Context* p0);

	[DllImport("alnemex_image_lib.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern Backup_Stream* prepare_backup_for_version(sbyte* p0, ALNEMEX_IMAGE_BACKUP_COMPRESSION_TYPE p1, [MarshalAs(UnmanagedType.U1)] bool p2);

	[DllImport("alnemex_image_lib.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern Local_File_Browse_Context* init_local_file_browse_context(DiskMapEntry* p0, sbyte* p1);

	[DllImport("alnemex_image_lib.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern void free_terminate_backup_result(Terminate_Backup_Result* p0);

	[DllImport("alnemex_image_lib.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static extern bool init_restore_target_existing_volume(Restore_Operation* p0, sbyte p1, ulong p2);

	[DllImport("alnemex_image_lib.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static extern bool init_image_file_converter_transmitter_local(Alnemex_Image_Converter_Transmitter* p0, sbyte* p1, DiskMapEntry* p2, sbyte* p3, ALNEMEX_BACKUP_IMAGE_CONVERTER_TYPE p4, uint p5);

	/// <summary>
	/// The volume and disk cleaner initializers return the cleaner struct by value rather than a
	/// pointer.
	/// </summary>
	[DllImport("alnemex_image_lib.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern Alnemex_Storage_Cleaner init_volume_cleaner(sbyte p0);

	/// <summary>
	/// Takes and returns NativeBlock24F pointers; free_metadata_array takes the same type.
	/// </summary>
	[DllImport("alnemex_image_lib.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern NativeBlock24F* load_metadatas_in_directories(NativeBlock24F* p0, DiskMapEntry* p1, Metadata_Loading_Options p2);

	/// <summary>
	/// The disk-array free import further down takes the same disk_information pointer type this
	/// one returns.
	/// </summary>
	[DllImport("alnemex_image_lib.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern disk_information* AlnemexGetDisks(long* p0);

	[DllImport("alnemex_image_lib.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static extern bool load_backup_context_from_path(sbyte* p0, Backup_Context* p1);

	[DllImport("alnemex_image_lib.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern Local_Mass_File_Restore_Context* init_local_mass_file_restore(Local_File_Browse_Context* p0, BitmapCursor p1, sbyte* p2, [MarshalAs(UnmanagedType.U1)] bool p3);

	[DllImport("alnemex_image_lib.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern ulong alnemex_utf8_to_utf16(sbyte* p0, ulong p1, short* p2, ulong p3);

	[DllImport("alnemex_image_lib.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern void free_local_restore_source(Alnemex_Win32_Local_Restore_Source* p0);

	[DllImport("alnemex_image_lib.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern void __ExceptionPtrDestroy(void* p0);

	[DllImport("alnemex_image_lib.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern Alnemex_Image_Lib_Version_Information get_lib_version_information();

	[DllImport("alnemex_image_lib.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern sbyte* entry_build_name(FS_Context* p0, Compact_FS_Entry* p1, [MarshalAs(UnmanagedType.U1)] bool p2, [MarshalAs(UnmanagedType.U1)] bool p3, Linear_Allocator* p4);

	[DllImport("alnemex_image_lib.dll", CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern void delete(void* p0, ulong p1);

	[DllImport("alnemex_image_lib.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern int alnemex_library_check_leaks();

	[DllImport("alnemex_image_lib.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern ulong alnemex_utf16_to_utf8_conversion_size(short* p0, ulong p1);

	/// <summary>
	/// The context returned here is the type that advance_validation_context steps and
	/// free_image_validation_context takes.
	/// </summary>
	[DllImport("alnemex_image_lib.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern Image_Validation_Context* validate_image_file_hash(sbyte* p0, sbyte* p1);

	[DllImport("alnemex_image_lib.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern void __std_exception_copy(__std_exception_data* p0, __std_exception_data* p1);

	[DllImport("alnemex_image_lib.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern Alnemex_Storage_Cleaner init_disk_cleaner(int p0);

	[DllImport("alnemex_image_lib.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern void free_fs_get_files_of_parent_array(NativeBlock24B* p0);

	[DllImport("alnemex_image_lib.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern Advance_Local_Stream_Result read_from_the_restore_source(Alnemex_Win32_Local_Restore_Source* p0, void* p1, long p2);

	[DllImport("alnemex_image_lib.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static extern bool init_restore_target_clean_mbr(Restore_Operation* p0, Backup_Context p1, int p2, sbyte p3, ulong p4);

	[DllImport("alnemex_image_lib.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern void local_mass_file_restore_signal_pause(Local_Mass_File_Restore_Context* p0);

	[DllImport("alnemex_image_lib.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern void AlnemexFreeDiskArray(disk_information* p0);

	[DllImport("alnemex_image_lib.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern IMAGE_VALIDATION_STATUS advance_validation_context(Image_Validation_Context* p0);

	[DllImport("alnemex_image_lib.dll", CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern long bg_atomic_inc(long* p0);

	/// <summary>
	/// Helpers.GetBackupFromPath calls this after it has copied every field out of the metadata.
	/// </summary>
	[DllImport("alnemex_image_lib.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern void free_backup_metadata(Backup_Metadata* p0);

	[DllImport("alnemex_image_lib.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern void __ExceptionPtrCopy(void* p0, void* p1);

	[DllImport("alnemex_image_lib.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern void init_alnemex_image_libray(sbyte* p0);

	[DllImport("alnemex_image_lib.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern void free_metadata_array(NativeBlock24F* p0);

	[DllImport("alnemex_image_lib.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern sbyte AlnemexGetAvailableVolumeLetter();

	[DllImport("alnemex_image_lib.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static extern bool init_restore_target_clean_gpt(Restore_Operation* p0, Backup_Context p1, int p2, sbyte p3, ulong p4);

	[DllImport("alnemex_image_lib.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static extern bool CreatePartition(int p0, sbyte p1, uint p2);

	/// <summary>
	/// fs_get_files_of_parent and free_fs_get_files_of_parent_array share the NativeBlock24B type.
	/// </summary>
	[DllImport("alnemex_image_lib.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern NativeBlock24B* fs_get_files_of_parent(NativeBlock24B* p0, FS_Context* p1, uint p2, sbyte* p3);

	[DllImport("alnemex_image_lib.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern void local_mass_file_restore_signal_unpause(Local_Mass_File_Restore_Context* p0);

	[DllImport("alnemex_image_lib.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static extern bool load_metadata(Backup_Metadata* p0, sbyte* p1, Metadata_Loading_Options p2);

	[DllImport("alnemex_image_lib.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern void free_extension_search_result(FS_Extension_Search_Result* p0);

	[DllImport("alnemex_image_lib.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static extern bool unload_driver();

	[DllImport("alnemex_image_lib.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern void free_local_file_browse_context(Local_File_Browse_Context* p0);

	[DllImport("alnemex_image_lib.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static extern bool init_restore_operation_as_file(Restore_Operation* p0, sbyte* p1, [MarshalAs(UnmanagedType.U1)] bool p2);

	/// <summary>
	/// load_binary_files_in_directories and free_image_file_array share the NativeBlock24E type.
	/// </summary>
	[DllImport("alnemex_image_lib.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern NativeBlock24E* load_binary_files_in_directories(NativeBlock24E* p0, DiskMapEntry* p1);

	[DllImport("alnemex_image_lib.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern sbyte* guid_to_str(Bg_Guid p0, sbyte* p1, ulong p2);

	[DllImport("alnemex_image_lib.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern Backup_Stream* prepare_for_full_backup(sbyte p0, ALNEMEX_IMAGE_BACKUP_COMPRESSION_TYPE p1, Backup_Type p2, [MarshalAs(UnmanagedType.U1)] bool p3, [MarshalAs(UnmanagedType.U1)] bool p4, [MarshalAs(UnmanagedType.U1)] bool p5);

	[DllImport("alnemex_image_lib.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern Volume_Copy_Context* init_volume_copy(sbyte p0, sbyte p1);

	[DllImport("alnemex_image_lib.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static extern bool do_restore_post_operation_and_free(Restore_Operation* p0);

	[DllImport("alnemex_image_lib.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern Read_Backup_Result backup_stream_read(Backup_Stream* p0, void* p1, ulong p2);

	[DllImport("alnemex_image_lib.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern void free_image_file_array(NativeBlock24E* p0);

	[DllImport("alnemex_image_lib.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern ulong advance_disk_copy(Disk_Copy_Context* p0);

	[DllImport("alnemex_image_lib.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern void force_terminate_mass_file_restore(Local_Mass_File_Restore_Context* p0);

	[DllImport("alnemex_image_lib.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static extern bool advance_storage_cleaner(Alnemex_Storage_Cleaner* p0);

	[DllImport("alnemex_image_lib.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static extern bool init_local_restore_source_from_metadata(Alnemex_Win32_Local_Restore_Source* p0, DiskMapEntry* p1, sbyte* p2);

	/// <summary>
	/// Two NativeFree overloads exist. FreePointer uses the one-argument form and passes no size.
	/// </summary>
	[DllImport("alnemex_image_lib.dll", CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern void NativeFree(void* p0, ulong p1);

	[DllImport("alnemex_image_lib.dll", CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern void NativeFree(void* p0);

	[DllImport("alnemex_image_lib.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern void __std_exception_destroy(__std_exception_data* p0);

	/// <summary>
	/// bg_atomic_add and bg_atomic_sub both go through this entry, with sub passing the negated
	/// value.
	/// </summary>
	[DllImport("alnemex_image_lib.dll", CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern long _InlineInterlockedAdd64(long* p0, long p1);

	[DllImport("alnemex_image_lib.dll", CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern long bg_atomic_dec(long* p0);

	[DllImport("KERNEL32.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern int LookupPrivilegeValueW(char* p0, char* p1, _LUID* p2);

	[DllImport("KERNEL32.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern void* MapViewOfFileEx(void* p0, uint p1, uint p2, uint p3, ulong p4, void* p5);

	/// <summary>
	/// AdjustTokenPrivileges returns nonzero even when some privileges were not assigned;
	/// GetLastError then reports ERROR_NOT_ALL_ASSIGNED.
	/// </summary>
	[DllImport("KERNEL32.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern int AdjustTokenPrivileges(void* p0, int p1, _TOKEN_PRIVILEGES* p2, uint p3, _TOKEN_PRIVILEGES* p4, uint* p5);

	/// <summary>
	/// A difference of QueryPerformanceCounter ticks divided by QueryPerformanceFrequency gives
	/// elapsed seconds.
	/// </summary>
	[DllImport("KERNEL32.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern int QueryPerformanceCounter(_LARGE_INTEGER* p0);

	[DllImport("KERNEL32.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern void* MapViewOfFile(void* p0, uint p1, uint p2, uint p3, ulong p4);

	[DllImport("KERNEL32.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern void* CreateSemaphoreA(_SECURITY_ATTRIBUTES* p0, int p1, int p2, sbyte* p3);

	[DllImport("KERNEL32.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern void* CreateFileMappingW(void* p0, _SECURITY_ATTRIBUTES* p1, uint p2, uint p3, uint p4, char* p5);

	/// <summary>
	/// GetSystemTime fills in UTC, while GetLocalTime fills in the local time zone's time.
	/// </summary>
	[DllImport("KERNEL32.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern void GetSystemTime(_SYSTEMTIME* p0);

	/// <summary>
	/// A nonzero third argument makes CopyFileW fail when the target already exists.
	/// </summary>
	[DllImport("KERNEL32.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern int CopyFileW(char* p0, char* p1, int p2);

	[DllImport("KERNEL32.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern int FreeLibrary(HINSTANCE__* p0);

	[DllImport("KERNEL32.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern int RemoveDirectoryA(sbyte* p0);

	[DllImport("KERNEL32.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern void* CreateFileMappingA(void* p0, _SECURITY_ATTRIBUTES* p1, uint p2, uint p3, uint p4, sbyte* p5);

	/// <summary>
	/// With a nonzero last argument, GetOverlappedResult waits until the operation has finished.
	/// </summary>
	[DllImport("KERNEL32.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern int GetOverlappedResult(void* p0, _OVERLAPPED* p1, uint* p2, int p3);

	[DllImport("KERNEL32.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern uint GetCurrentDirectoryW(uint p0, char* p1);

	[DllImport("KERNEL32.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern void GetLocalTime(_SYSTEMTIME* p0);

	[DllImport("KERNEL32.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern int ResetEvent(void* p0);

	[DllImport("KERNEL32.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern void GetSystemInfo(_SYSTEM_INFO* p0);

	/// <summary>
	/// CloseHandle is used by close_file, the Close helpers and free_semaphore, and every one of
	/// them ignores its BOOL result.
	/// </summary>
	[DllImport("KERNEL32.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern int CloseHandle(void* p0);

	[DllImport("KERNEL32.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern int DeleteFileW(char* p0);

	[DllImport("KERNEL32.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern int DeleteFileA(sbyte* p0);

	[DllImport("KERNEL32.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern int QueryPerformanceFrequency(_LARGE_INTEGER* p0);

	[DllImport("KERNEL32.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern ulong fwrite(void* p0, ulong p1, ulong p2, _iobuf* p3);

	/// <summary>
	/// Each successful LoadLibraryA must be matched by one FreeLibrary before the module can be
	/// unloaded.
	/// </summary>
	[DllImport("KERNEL32.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern HINSTANCE__* LoadLibraryA(sbyte* p0);

	/// <summary>
	/// lock_mutex and unlock_mutex pass the Mutex storage straight to these SRW functions.
	/// </summary>
	[DllImport("KERNEL32.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern void AcquireSRWLockExclusive(_RTL_SRWLOCK* p0);

	/// <summary>
	/// CreateFileA and CreateFileW return INVALID_HANDLE_VALUE (-1) on failure, which is the value
	/// is_file_handle_valid checks for.
	/// </summary>
	[DllImport("KERNEL32.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern void* CreateFileA(sbyte* p0, uint p1, uint p2, _SECURITY_ATTRIBUTES* p3, uint p4, uint p5, void* p6);

	[DllImport("KERNEL32.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern void ReleaseSRWLockExclusive(_RTL_SRWLOCK* p0);

	[DllImport("KERNEL32.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern uint GetLastError();

	[DllImport("KERNEL32.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern uint GetTempPathA(uint p0, sbyte* p1);

	/// <summary>
	/// bg_sleep_ms converts its long argument to the uint this import takes.
	/// </summary>
	[DllImport("KERNEL32.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern void Sleep(uint p0);

	[DllImport("KERNEL32.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern int MultiByteToWideChar(uint p0, uint p1, sbyte* p2, int p3, char* p4, int p5);

	[DllImport("KERNEL32.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern void* CreateEventW(_SECURITY_ATTRIBUTES* p0, int p1, int p2, char* p3);

	[DllImport("KERNEL32.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern int UnmapViewOfFile(void* p0);

	/// <summary>
	/// Returns INVALID_FILE_ATTRIBUTES (0xFFFFFFFF) when the attributes cannot be read.
	/// </summary>
	[DllImport("KERNEL32.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern uint GetFileAttributesW(char* p0);

	[DllImport("KERNEL32.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern void* CreateFileW(char* p0, uint p1, uint p2, _SECURITY_ATTRIBUTES* p3, uint p4, uint p5, void* p6);

	/// <summary>
	/// Returns 0 (WAIT_OBJECT_0) when the object is signaled, and the semaphore helpers compare
	/// against 0.
	/// </summary>
	[DllImport("KERNEL32.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern uint WaitForSingleObject(void* p0, uint p1);

	[DllImport("KERNEL32.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern int FindClose(void* p0);

	/// <summary>
	/// OpenProcessToken is the only import here declared against ADVAPI32.
	/// </summary>
	[DllImport("ADVAPI32.DLL", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern int OpenProcessToken(void* p0, uint p1, void** p2);

	/// <summary>
	/// Returns 0 when the processor has no large-page support.
	/// </summary>
	[DllImport("KERNEL32.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern ulong GetLargePageMinimum();

	[DllImport("KERNEL32.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern int SetEndOfFile(void* p0);

	[DllImport("KERNEL32.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern int fclose(_iobuf* p0);

	/// <summary>
	/// Imported from the C runtime's stdio API set. __acrt_iob_func, from the same set, returns the
	/// standard stream for an index.
	/// </summary>
	[DllImport("API-MS-WIN-CRT-STDIO-L1-1-0.DLL", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern int fflush(_iobuf* p0);

	[DllImport("API-MS-WIN-CRT-STDIO-L1-1-0.DLL", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern _iobuf* __acrt_iob_func(uint p0);

	[DllImport("KERNEL32.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern _iobuf* fopen(sbyte* p0, sbyte* p1);

	/// <summary>
	/// bg_os_reserve and bg_os_reserve_large call this, and a null return means the reservation
	/// failed.
	/// </summary>
	[DllImport("KERNEL32.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern void* VirtualAlloc(void* p0, ulong p1, uint p2, uint p3);

	/// <summary>
	/// Returns a BOOLEAN byte, nonzero when the lock was taken.
	/// </summary>
	[DllImport("KERNEL32.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern byte TryAcquireSRWLockExclusive(_RTL_SRWLOCK* p0);

	/// <summary>
	/// ReadFile and WriteFile report the bytes transferred through the uint pointer; with an
	/// OVERLAPPED argument, the operation may finish later.
	/// </summary>
	[DllImport("KERNEL32.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern int WriteFile(void* p0, void* p1, uint p2, uint* p3, _OVERLAPPED* p4);

	[DllImport("KERNEL32.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern int ReleaseSemaphore(void* p0, int p1, int* p2);

	[DllImport("KERNEL32.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern void* GetCurrentProcess();

	/// <summary>
	/// A search handle from FindFirstFileW is advanced by FindNextFileW and must be closed with
	/// FindClose, not CloseHandle.
	/// </summary>
	[DllImport("KERNEL32.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern int FindNextFileW(void* p0, _WIN32_FIND_DATAW* p1);

	/// <summary>
	/// bg_os_decommit and bg_os_release call this with MEM_DECOMMIT and MEM_RELEASE respectively.
	/// </summary>
	[DllImport("KERNEL32.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern int VirtualFree(void* p0, ulong p1, uint p2);

	[DllImport("KERNEL32.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern int GetFileSizeEx(void* p0, _LARGE_INTEGER* p1);

	[DllImport("KERNEL32.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern void* FindFirstFileW(char* p0, _WIN32_FIND_DATAW* p1);

	/// <summary>
	/// An SRW lock must be initialized, or be zero-filled, before lock_mutex uses its storage.
	/// </summary>
	[DllImport("KERNEL32.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern void InitializeSRWLock(_RTL_SRWLOCK* p0);

	[DllImport("KERNEL32.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern int ReadFile(void* p0, void* p1, uint p2, uint* p3, _OVERLAPPED* p4);

	[DllImport("KERNEL32.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern int CreateDirectoryW(char* p0, _SECURITY_ATTRIBUTES* p1);

	[DllImport("VCRUNTIME140.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern int __FrameUnwindFilter(_EXCEPTION_POINTERS* p0);

	[DllImport("VCRUNTIME140.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern void** __current_exception_context();

	[DllImport("VCRUNTIME140.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern void terminate();

	[DllImport("VCRUNTIME140.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern void** __current_exception();

	[DllImport("alnemex_image_lib.dll", CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern void* _getFiberPtrId();

	/// <summary>
	/// RunExitCallbacks calls _cexit only while xo is set.
	/// </summary>
	[DllImport("ucrtbase.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern void _cexit();

	[DllImport("ucrtbase.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern void abort();

	[DllImport("alnemex_image_lib.dll", CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern void __security_init_cookie();

	/// <summary>
	/// Placement form: no memory is allocated, and the size and tag arguments are ignored, so the
	/// object is built in storage the caller already owns at _Where.
	/// </summary>
	internal unsafe static void* PlacementAllocate(ulong __unnamed000, void* _Where, e.__clr_placement_new_t __unnamed002)
	{
		return _Where;
	}

	internal unsafe static ulong utf8len(sbyte* str)
	{
		// ulong.MaxValue as the limit means the length is bounded only by the string's terminator.
		return utf8nlen(str, ulong.MaxValue);
	}

	/// <summary>
	/// The packed value holds, from bit 0 upwards: minute in 6 bits, hour in 5, day in 5, a 5-bit
	/// gap, month in 4, and the year in the remaining bits. Example: 0x07E61234 gives minute 52,
	/// hour 8, day 2, month 6, year 126.
	/// </summary>
	internal unsafe static void DecodeFatTimestamp(uint date, int* year, int* month, int* day, int* hour, int* minute)
	{
		*minute = (int)date & 0x3F;
		*hour = (int)(date >> 6) & 0x1F;
		*day = (int)(date >> 11) & 0x1F;
		*month = (int)(date >> 16) & 0xF;
		*year = (int)(date >> 20);
	}

	/// <summary>
	/// The exception_ptr is handed to the native destroy entry as an untyped pointer.
	/// </summary>
	internal unsafe static void DestroyExceptionPtr(exception_ptr* c)
	{
		__ExceptionPtrDestroy(c);
	}

	/// <summary>
	/// Copies the whole struct from _Right into c and returns c so calls can be chained, as an
	/// assignment operator does.
	/// </summary>
	internal unsafe static _Iterator_base12* CopyIteratorBase(_Iterator_base12* c, _Iterator_base12* _Right)
	{
		*c = *_Right;
		return c;
	}

	internal unsafe static sbyte* ReleaseAndTakePointer(ProxyHandle* where)
	{
		// The pointer is read and the slot cleared, so the caller now owns the memory and a later
		// FreePointer on this handle frees nothing.
		sbyte* result = *(sbyte**)where;
		*(sbyte**)where = null;
		return result;
	}

	/// <summary>
	/// Unlike ReleaseAndTakePointer, this leaves the pointer in the slot, so the handle still owns
	/// the memory.
	/// </summary>
	internal unsafe static sbyte* ReadPointer(ProxyHandle* where)
	{
		sbyte* result = *(sbyte**)where;
		return result;
	}

	internal unsafe static void FreePointer(ProxyHandle* where)
	{
		// The slot keeps its old value after freeing, so calling this twice, or calling
		// ReadPointer afterwards, uses freed memory.
		NativeFree(*(void**)where);
	}

	/// <summary>
	/// Any pointer already in the first slot is overwritten, so the handle must be empty or already
	/// freed before this runs; the size goes to NativeAllocate unchanged.
	/// </summary>
	internal unsafe static ProxyHandle* AllocateBlock(ProxyHandle* c, ulong _size)
	{
		*(void**)c = NativeAllocate(_size);
		return c;
	}

	internal unsafe static Local_File_Restore_Context* GetRestoreContextAt(CopyCursor* s, ulong i)
	{
		// The first field of the cursor is taken as the array base, and i counts elements, not
		// bytes.
		return *(Local_File_Restore_Context**)s + i;
	}

	/// <summary>
	/// As in GetRestoreContextAt, the first field is the array base and i counts elements: i = 3
	/// gives base + 3 * sizeof(Compact_FS_Entry).
	/// </summary>
	internal unsafe static Compact_FS_Entry* GetFsEntryAt(WriteCursor* s, ulong i)
	{
		return *(Compact_FS_Entry**)s + i;
	}

	/// <summary>
	/// Example: i = 3 gives the base address plus 12 bytes, since each element is a 4-byte uint.
	/// </summary>
	internal unsafe static uint* GetUintAt(BitmapCursor* s, ulong i)
	{
		return *(uint**)s + i;
	}

	/// <summary>
	/// The first 8 bytes of the block are zeroed before ada runs, and cap, line and source are
	/// passed to ada unchanged.
	/// </summary>
	internal unsafe static void InitializeCheckedArray(NativeBlock24L* arr, ulong cap, int line, sbyte* source)
	{
		*(long*)arr = 0L;
		ada(arr, cap, line, source);
	}

	/// <summary>
	/// Struct copy from A_0 into c, returning c.
	/// </summary>
	[SpecialName]
	internal unsafe static Zcrt.Locale.LocaleIndex* AssignIteratorBase(Zcrt.Locale.LocaleIndex* c, Zcrt.Locale.LocaleIndex* A_0)
	{
		*c = *A_0;
		return c;
	}

	/// <summary>
	/// Both leak-context functions have empty bodies, so calling them has no effect.
	/// </summary>
	internal static void bg_push_leak_context()
	{
	}

	internal static void bg_pop_leak_context()
	{
	}

	internal unsafe static int bg_report_allocation_status(sbyte* report, int report_cap)
	{
		// With a null buffer or zero capacity nothing is written; otherwise the report is set to
		// an empty string. The status is always 0.
		if (report != null && report_cap != 0)
		{
			*report = 0;
		}
		return 0;
	}

	/// <summary>
	/// Returns 0 at once and ignores param, so a thread started on this function ends immediately.
	/// </summary>
	internal unsafe static uint bg_log_flush_thread(void* param)
	{
		return 0u;
	}

	internal static void bg_sleep_ms(long milliseconds)
	{
		// Values above uint.MaxValue are truncated by the cast, and a value of -1 becomes
		// INFINITE, so the sleep never ends.
		Sleep((uint)milliseconds);
	}

	/// <summary>
	/// Spin counts do not apply to SRW locks, so there is nothing to set; free_mutex below is empty
	/// because an SRW lock holds no resources to release.
	/// </summary>
	internal unsafe static void set_mutex_spin_count(Mutex* m, long count)
	{
	}

	internal unsafe static void free_mutex(Mutex* m)
	{
	}

	internal unsafe static void lock_mutex(Mutex* mutex)
	{
		// The Mutex storage is used directly as an SRW lock; SRW locks cannot be entered again by
		// the same thread, so a second lock on one thread deadlocks.
		AcquireSRWLockExclusive((_RTL_SRWLOCK*)mutex);
	}

	/// <summary>
	/// An exclusive SRW lock must be released by the thread that acquired it.
	/// </summary>
	internal unsafe static void unlock_mutex(Mutex* mutex)
	{
		ReleaseSRWLockExclusive((_RTL_SRWLOCK*)mutex);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool try_lock_mutex(Mutex* mutex)
	{
		// TryAcquireSRWLockExclusive returns a nonzero byte on success.
		return TryAcquireSRWLockExclusive((_RTL_SRWLOCK*)mutex) != 0;
	}

	/// <summary>
	/// The first field of Semaphore holds the Win32 semaphore handle, which every semaphore helper
	/// here reads.
	/// </summary>
	internal unsafe static void free_semaphore(Semaphore* sem)
	{
		CloseHandle(*(void**)sem);
	}

	/// <summary>
	/// Adds one to the count, which can wake one waiter; the previous count is not requested.
	/// </summary>
	internal unsafe static void increment_semaphore(Semaphore* sem)
	{
		ReleaseSemaphore(*(void**)sem, 1, null);
	}

	internal unsafe static void wait_semaphore(Semaphore* sem)
	{
		// uint.MaxValue is INFINITE, so this blocks until a count is available.
		WaitForSingleObject(*(void**)sem, uint.MaxValue);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool try_wait_semaphore(Semaphore* sem)
	{
		// A zero timeout polls once; only WAIT_OBJECT_0 (0) counts as success, so timeouts and
		// failures both return false.
		return WaitForSingleObject(*(void**)sem, 0u) == 0;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool try_wait_timed_semaphore(Semaphore* sem, long milliseconds)
	{
		// Negative values become huge unsigned timeouts after the cast, and -1 waits forever.
		return WaitForSingleObject(*(void**)sem, (uint)milliseconds) == 0;
	}

	internal unsafe static long bg_atomic_sub(long* source, long val)
	{
		// The value is negated and added, so long.MinValue cannot be subtracted correctly. The add
		// returns the new value.
		return _InlineInterlockedAdd64(source, -val);
	}

	/// <summary>
	/// Returns the value after the add: with *source = 5 and val = 3, 8 is stored and returned.
	/// </summary>
	internal unsafe static long bg_atomic_add(long* source, long val)
	{
		return _InlineInterlockedAdd64(source, val);
	}

	internal unsafe static IO_Result write_file_async(File* file, void* data, long n, long write_offset, Async_IO_Handle* io_handle)
	{
		// A negative n turns into a very large unsigned size after the cast, so callers must pass
		// n >= 0.
		return write__file(file, data, (ulong)n, write_offset, io_handle);
	}

	/// <summary>
	/// The same rule as write_file_async applies: n must be non-negative because it is cast to
	/// ulong.
	/// </summary>
	internal unsafe static IO_Result read_file_async(File* file, void* buffer, long n, long read_offset, Async_IO_Handle* io_handle)
	{
		return read__file(file, buffer, (ulong)n, read_offset, io_handle);
	}

	internal unsafe static File open_file(sbyte* fn, File_Access_Flags access, File_Share_Flags share, File_Extra_Flags extra_flags)
	{
		// This opens only an existing file; create_file below always creates the file, truncating
		// any existing one.
		return open_file__raw(fn, File_Open_Flags.FILE_OPEN_ONLY, access, share, extra_flags);
	}

	internal unsafe static File create_file(sbyte* fn, File_Access_Flags access, File_Share_Flags share, File_Extra_Flags extra_flags)
	{
		return open_file__raw(fn, File_Open_Flags.FILE_CREATE_ALWAYS, access, share, extra_flags);
	}

	/// <summary>
	/// Wide-character overload of create_file, so the path is UTF-16; it also always creates.
	/// </summary>
	internal unsafe static File create_file(char* fn, File_Access_Flags access, File_Share_Flags share, File_Extra_Flags extra_flags)
	{
		return open_file__raw(fn, File_Open_Flags.FILE_CREATE_ALWAYS, access, share, extra_flags);
	}

	/// <summary>
	/// Wide-character overload of open_file, which also opens only an existing file.
	/// </summary>
	internal unsafe static File open_file(char* fn, File_Access_Flags access, File_Share_Flags share, File_Extra_Flags extra_flags)
	{
		return open_file__raw(fn, File_Open_Flags.FILE_OPEN_ONLY, access, share, extra_flags);
	}

	/// <summary>
	/// The first field of File_View holds the mapped view's base address, which is the value
	/// UnmapViewOfFile needs.
	/// </summary>
	internal unsafe static void close_file_view(File_View* view)
	{
		UnmapViewOfFile(*(void**)view);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool is_file_handle_valid(File* file)
	{
		// -1 is INVALID_HANDLE_VALUE; close_file stores it after closing so a closed File reads as
		// invalid.
		return *(long*)file != -1L;
	}

	/// <summary>
	/// RemoveDirectoryA takes an ANSI path and removes only an empty directory; any failure returns
	/// false.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool delete_directory(sbyte* dir)
	{
		return RemoveDirectoryA(dir) != 0;
	}

	internal unsafe static void close_file(File* file)
	{
		// The handle is marked invalid after closing, so is_file_handle_valid then returns false;
		// closing twice passes -1 to CloseHandle.
		CloseHandle(*(void**)file);
		*(long*)file = -1L;
	}

	/// <summary>
	/// The container's first field points to a File, which is closed and marked -1 exactly as
	/// close_file does. The container itself is left unchanged.
	/// </summary>
	internal unsafe static void CloseGf(Xcrt.Locale.LocaleData* c)
	{
		File* f = *(File**)c;
		CloseHandle(*(void**)f);
		*(long*)f = -1L;
	}

	/// <summary>
	/// Stores the File pointer, not a copy of the File, so the File must outlive the container.
	/// </summary>
	internal unsafe static Xcrt.Locale.LocaleData* AssignGf(Xcrt.Locale.LocaleData* c, File* d)
	{
		*(File**)c = d;
		return c;
	}

	/// <summary>
	/// Uses the same close-and-mark steps as CloseGf, through the pointer in the first field.
	/// </summary>
	internal unsafe static void CloseGg(Ycrt.Locale.LocaleRecord* c)
	{
		File* f = *(File**)c;
		CloseHandle(*(void**)f);
		*(long*)f = -1L;
	}

	/// <summary>
	/// Stores only the pointer, as AssignGf does.
	/// </summary>
	internal unsafe static Ycrt.Locale.LocaleRecord* AssignGg(Ycrt.Locale.LocaleRecord* c, File* d)
	{
		*(File**)c = d;
		return c;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool dump_file_overwrite(sbyte* fn, void* d, ulong n)
	{
		// The delete result is ignored, so a missing file is not an error; dump_file's result
		// decides success.
		delete_file(fn);
		return dump_file(fn, d, n);
	}

	/// <summary>
	/// Uses the same close-and-mark steps as CloseGf.
	/// </summary>
	internal unsafe static void CloseGi(Ucrt.Locale.LocaleHandle* c)
	{
		File* f = *(File**)c;
		CloseHandle(*(void**)f);
		*(long*)f = -1L;
	}

	internal unsafe static Ucrt.Locale.LocaleHandle* AssignGi(Ucrt.Locale.LocaleHandle* c, File* d)
	{
		*(File**)c = d;
		return c;
	}

	/// <summary>
	/// Stores the pointer-to-pointer d in the first field without dereferencing it.
	/// </summary>
	internal unsafe static Ucrt.Locale.LocaleInfo* AssignGj(Ucrt.Locale.LocaleInfo* c, void** d)
	{
		*(void***)c = d;
		return c;
	}

	internal unsafe static Vcrt.Locale.LocaleTable* AssignGk(Vcrt.Locale.LocaleTable* c, void** d)
	{
		*(void***)c = d;
		return c;
	}

	internal unsafe static BG_Arena* bg_arena_init_huge()
	{
		// Example sizes: 4 MiB (4194304) initial and 12 GiB (12884901888) maximum.
		return bg_arena_init_sized(4194304uL, 12884901888uL);
	}

	internal unsafe static BG_Arena* bg_arena_init()
	{
		// Example sizes: 512 KiB (524288) initial and 64 MiB (67108864) maximum.
		return bg_arena_init_sized(524288uL, 67108864uL);
	}

	/// <summary>
	/// GetLargePageMinimum returns 0 when large pages are not supported.
	/// </summary>
	internal static ulong bg_os_large_page_size()
	{
		return GetLargePageMinimum();
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool bg_os_large_pages_enabled()
	{
		return ph;
	}

	internal unsafe static void* bg_os_reserve(ulong size)
	{
		// 8192 is MEM_RESERVE and 4 is PAGE_READWRITE: address space is reserved only, and pages
		// must be committed before use.
		return VirtualAlloc(null, size, 8192u, 4u);
	}

	internal unsafe static void* bg_os_reserve_large(ulong size)
	{
		// 536883200 is MEM_LARGE_PAGES | MEM_COMMIT | MEM_RESERVE (0x20000000 | 0x1000 | 0x2000);
		// large pages are committed when allocated, which is why bg_os_commit_large only returns
		// true.
		return VirtualAlloc(null, size, 536883200u, 4u);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool bg_os_commit_large(void* pointer, ulong size)
	{
		return true;
	}

	internal unsafe static void bg_os_decommit(void* pointer, ulong size)
	{
		// 16384 is MEM_DECOMMIT: pages go back to the system but the address range stays reserved.
		VirtualFree(pointer, size, 16384u);
	}

	internal unsafe static void bg_os_release(void* pointer, ulong size)
	{
		// 32768 is MEM_RELEASE, which needs size 0 and the base address from the reservation, so
		// the size argument is ignored.
		VirtualFree(pointer, 0uL, 32768u);
	}

	/// <summary>
	/// Returns the address of the i-th string pointer in the array held in the first field;
	/// dereferencing it gives the string.
	/// </summary>
	internal unsafe static sbyte** GetStringAt(DiskMapEntry* s, ulong i)
	{
		return *(sbyte***)s + i;
	}

	/// <summary>
	/// The three NativeBlock8 close helpers follow CloseGf: they close the File their first field
	/// points to and store -1 in it.
	/// </summary>
	internal unsafe static void CloseNativeBlock8A(NativeBlock8A* c)
	{
		File* f = *(File**)c;
		CloseHandle(*(void**)f);
		*(long*)f = -1L;
	}

	internal unsafe static void CloseNativeBlock8B(NativeBlock8B* c)
	{
		File* f = *(File**)c;
		CloseHandle(*(void**)f);
		*(long*)f = -1L;
	}

	internal unsafe static void CloseNativeBlock8E(NativeBlock8E* c)
	{
		File* f = *(File**)c;
		CloseHandle(*(void**)f);
		*(long*)f = -1L;
	}

	/// <summary>
	/// Whole-struct copy that returns the destination; the File-pointer overload of AssignGf stores
	/// a pointer instead.
	/// </summary>
	[SpecialName]
	internal unsafe static Xcrt.Locale.LocaleData* AssignGf(Xcrt.Locale.LocaleData* c, Xcrt.Locale.LocaleData* A_0)
	{
		*c = *A_0;
		return c;
	}

	[SpecialName]
	internal unsafe static Ycrt.Locale.LocaleRecord* AssignGg(Ycrt.Locale.LocaleRecord* c, Ycrt.Locale.LocaleRecord* A_0)
	{
		*c = *A_0;
		return c;
	}

	[SpecialName]
	internal unsafe static Ucrt.Locale.LocaleHandle* AssignGi(Ucrt.Locale.LocaleHandle* c, Ucrt.Locale.LocaleHandle* A_0)
	{
		*c = *A_0;
		return c;
	}

	[SpecialName]
	internal unsafe static Ucrt.Locale.LocaleInfo* AssignGj(Ucrt.Locale.LocaleInfo* c, Ucrt.Locale.LocaleInfo* A_0)
	{
		*c = *A_0;
		return c;
	}

	[SpecialName]
	internal unsafe static Vcrt.Locale.LocaleTable* AssignGk(Vcrt.Locale.LocaleTable* c, Vcrt.Locale.LocaleTable* A_0)
	{
		*c = *A_0;
		return c;
	}

	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	[SecurityCritical]
	internal unsafe static void __ehvec_dtor(void* ptr, ulong size, int count, delegate*<void*, void> destructor)
	{
		// The int count is widened and passed to the ulong overload, so a negative count becomes a
		// huge element count.
		__ehvec_dtor(ptr, size, (ulong)count, destructor);
	}

	/// <summary>
	/// Both exceptions are attached, the one that made loading fail and the one raised afterwards
	/// while cleaning up.
	/// </summary>
	internal static void ThrowNestedLoadFailure(Exception innerException, Exception nestedException)
	{
		throw new ModuleLoadExceptionHandlerException("A nested exception occurred after the primary exception that caused the C++ module to fail to load.\n", innerException, nestedException);
	}

	internal static void ThrowModuleLoadError(string errorMessage)
	{
		throw new ModuleLoadException(errorMessage);
	}

	/// <summary>
	/// innerException is kept as the cause, so the original failure stays visible to whoever
	/// catches this.
	/// </summary>
	internal static void ThrowModuleLoadError(string errorMessage, Exception innerException)
	{
		throw new ModuleLoadException(errorMessage, innerException);
	}

	/// <summary>
	/// Registers the handler with ModuleUninitializer, which runs it when the module is torn down.
	/// </summary>
	internal static void AddUninitializeHandler(EventHandler handler)
	{
		ModuleUninitializer._ModuleUninitializer.AddHandler(handler);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool __scrt_is_safe_for_managed_code()
	{
		// Reason values 0 and 1 mean native DllMain is running for a detach or attach; managed
		// code must not run inside it, so false is returned.
		uint reason = __scrt_native_dllmain_reason;
		switch (reason)
		{
		case 0:
		case 1:
			return false;
		}
		return true;
	}

	[SecuritySafeCritical]
	internal unsafe static int HandleCookieStub(void* cookie)
	{
		// The call only keeps a managed call in the body; the cookie is not read and the result is
		// always 0.
		GC.KeepAlive(2147483647);
		return 0;
	}

	[SecuritySafeCritical]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool ShouldRunShutdown()
	{
		// Shutdown is needed when afc() holds and xl is clear, or when afd() holds, xr is clear
		// and native startup is back to not-initialized.
		if (afc() && !xl)
		{
			return true;
		}
		if (afd() && !xr)
		{
			if (__scrt_current_native_startup_state == __scrt_native_startup_state.__scrt_native_startup_not_initialized)
			{
				return true;
			}
		}
		return false;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool IsRuntimeReady()
	{
		return xj;
	}

	/// <summary>
	/// These reset methods each put one piece of load or unload state back to its starting value.
	/// </summary>
	internal static void ResetRegistrationCount()
	{
		RegistrationCount = 0;
	}

	internal static void ResetShutdownFlag()
	{
		ShutdownSignaled = 0;
	}

	internal static void ResetIsRegistered()
	{
		IsRegistered = false;
	}

	internal static void ResetThreadProgress()
	{
		ThreadProgress = default(Progress);
	}

	internal static void ResetUnloadProgress()
	{
		UnloadProgress = default(Progress);
	}

	internal static void ResetExitProgress()
	{
		ExitProgress = default(Progress);
	}

	internal static void ResetInitProgress()
	{
		InitProgress = default(Progress);
	}

	[SecuritySafeCritical]
	internal unsafe static void ReportDefaultDomainLoadFailure(LanguageSupport* rhs)
	{
		// The stored message is set before afg runs, so a failure inside it reports this stage.
		SetStoredErrorMessage((HandleWrapper*)rhs, "The C++ module failed to load while attempting to initialize the default appdomain.\n");
		afg();
	}

	[SecurityCritical]
	[DebuggerStepThrough]
	internal unsafe static void RegisterUnloadEvents(LanguageSupport* rhs)
	{
		// The message is set before the handler is added, so a failure while registering reports
		// this stage.
		SetStoredErrorMessage((HandleWrapper*)rhs, "The C++ module failed to load during registration for the unload events.\n");
		AddUninitializeHandler(OnAppDomainUnload);
	}

	/// <summary>
	/// Called from both OnAppDomainUnload and HandleUnloadFailure, in each case before afx.
	/// </summary>
	[SecurityCritical]
	internal static void RunAppExitCallback()
	{
		_app_exit_callback();
	}

	/// <summary>
	/// The cookie is not read, and the result is always 0.
	/// </summary>
	[SecurityCritical]
	internal unsafe static int RunExitCallbacks(void* cookie)
	{
		_exit_callback();
		// The flags are cleared after the exit callback so a later ShouldRunShutdown check sees
		// the module as shut down.
		xl = false;
		// _cexit runs only when xo is set, and xo is cleared after, so the C runtime exit work is
		// done at most once per startup; the startup state is reset so a later load can initialize
		// again.
		if (xo)
		{
			_cexit();
			__scrt_current_native_startup_state = __scrt_native_startup_state.__scrt_native_startup_not_initialized;
			xo = false;
		}
		xr = false;
		return 0;
	}

	[SecurityCritical]
	[PrePrepareMethod]
	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	internal static void OnAppDomainUnload(object A_0, EventArgs A_1)
	{
		// Only the first caller after registration runs the exit work: the exchange sets
		// ShutdownSignaled to 1 and returns the old value, so a second unload notification finds 1
		// and does nothing.
		if (RegistrationCount != 0 && Interlocked.Exchange(ref ShutdownSignaled, 1) == 0)
		{
			// The decrement result is captured before the exit callback runs, so the
			// last-reference decision is not affected by anything the callback does to xm.
			bool lastReference = Interlocked.Decrement(ref xm) == 0;
			// The exit callback always runs, whether or not this was the last reference; afx runs
			// only after it.
			RunAppExitCallback();
			if (lastReference)
			{
				afx();
			}
		}
	}

	/// <summary>
	/// Unlike OnAppDomainUnload, this checks neither RegistrationCount nor ShutdownSignaled, and
	/// LoadNativeModuleChecked calls it only after its own increment of xm.
	/// </summary>
	[SecurityCritical]
	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	[DebuggerStepThrough]
	internal unsafe static void HandleUnloadFailure(LanguageSupport* rhs, Exception innerException)
	{
		try
		{
			// The decrement and the callback run in the same order as in OnAppDomainUnload, so a
			// failed load releases its count the same way.
			bool lastReference = Interlocked.Decrement(ref xm) == 0;
			RunAppExitCallback();
			if (lastReference)
			{
				afx();
			}
		}
		catch (Exception nestedException)
		{
			// An exception raised while cleaning up after a load failure is wrapped together with
			// the original one, so neither cause is lost.
			ThrowNestedLoadFailure(innerException, nestedException);
		}
	}

	/// <summary>
	/// The handle must exist before SetStoredErrorMessage or GetStoredErrorMessage runs, because
	/// both read it from the wrapper's first 8 bytes.
	/// </summary>
	[SecurityCritical]
	internal unsafe static LanguageSupport* InitManagedHandle(LanguageSupport* rhs)
	{
		AllocateGcHandle((HandleWrapper*)rhs);
		return rhs;
	}

	/// <summary>
	/// Afterwards the wrapper holds 0, so the stored message can no longer be read or set.
	/// </summary>
	[SecurityCritical]
	internal unsafe static void FreeManagedHandle(LanguageSupport* rhs)
	{
		FreeGcHandle((HandleWrapper*)rhs);
	}

	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	[SecurityCritical]
	[DebuggerStepThrough]
	internal unsafe static void LoadNativeModuleChecked(LanguageSupport* rhs)
	{
		bool flag = false;
		// PrepareConstrainedRegions makes the runtime prepare the catch and finally code ahead of
		// time, so that code can still run when memory is short.
		RuntimeHelpers.PrepareConstrainedRegions();
		try
		{
			// This first message covers the whole load, and later stages such as
			// ReportDefaultDomainLoadFailure replace it with their own.
			SetStoredErrorMessage((HandleWrapper*)rhs, "The C++ module failed to load.\n");
			RuntimeHelpers.PrepareConstrainedRegions();
			try
			{
			}
			finally
			{
				// The increment sits in an empty try's finally so a thread abort cannot land
				// between the increment and setting flag; flag then tells the catch whether xm
				// must be undone.
				Interlocked.Increment(ref xm);
				flag = true;
			}
			// afu runs after xm has been counted, so any exception from it reaches the catch with
			// flag true and goes through the cleanup path.
			afu(rhs);
		}
		catch (Exception innerException)
		{
			// HandleUnloadFailure decrements xm and runs exit callbacks, so it must only run when
			// the increment above has happened; otherwise the count would go below its true value.
			if (flag)
			{
				HandleUnloadFailure(rhs, innerException);
			}
			// The message read here is whichever stage last called SetStoredErrorMessage, so the
			// thrown error names the step that was in progress when the failure happened.
			ThrowModuleLoadError(GetStoredErrorMessage((HandleWrapper*)rhs), innerException);
		}
	}

	[SecuritySafeCritical]
	internal unsafe static string GetStoredErrorMessage(HandleWrapper* A_0)
	{
		// The first 8 bytes of the wrapper hold a GCHandle value from AllocateGcHandle; reading it
		// after FreeGcHandle, which stores 0, is not valid.
		GCHandle target = (GCHandle)new IntPtr(*(long*)A_0);
		// The target is null until a message has been set, because AllocateGcHandle creates the
		// handle with a null target.
		return (string)target.Target;
	}

	[SecurityCritical]
	[DebuggerStepThrough]
	internal unsafe static HandleWrapper* SetStoredErrorMessage(HandleWrapper* rhs, string t)
	{
		// Only the handle's target changes; the handle value in the wrapper stays the same, and
		// rhs is returned so calls can be chained.
		GCHandle target = (GCHandle)new IntPtr(*(long*)rhs);
		target.Target = t;
		return rhs;
	}

	[SecurityCritical]
	[DebuggerStepThrough]
	internal unsafe static void FreeGcHandle(HandleWrapper* rhs)
	{
		// The handle is freed first and the slot set to 0 after, so the wrapper never holds a
		// stale handle value once this returns.
		GCHandle gCHandle = (GCHandle)new IntPtr(*(long*)rhs);
		gCHandle.Free();
		*(long*)rhs = 0L;
	}

	[SecuritySafeCritical]
	[DebuggerStepThrough]
	internal unsafe static HandleWrapper* AllocateGcHandle(HandleWrapper* rhs)
	{
		// The handle starts with a null target; SetStoredErrorMessage later fills in the message
		// string.
		IntPtr intPtr = (IntPtr)GCHandle.Alloc(null);
		*(void**)rhs = intPtr.ToPointer();
		return rhs;
	}

	[SecurityCritical]
	[DebuggerStepThrough]
	internal unsafe static ValueType GetStoredValue()
	{
		// A null handle means no value is stored, and null is returned instead of building a
		// GCHandle from a zero pointer.
		if (ManagedValueHandle != null)
		{
			IntPtr intPtr = new IntPtr(ManagedValueHandle);
			// Returns the GCHandle itself, boxed as ValueType, not the object it refers to.
			return GCHandle.FromIntPtr(intPtr);
		}
		return null;
	}

	[SecurityCritical]
	[DebuggerStepThrough]
	internal unsafe static void SetStoredValue(object value)
	{
		// The old handle pointer is dropped before agj stores the new value.
		ManagedValueHandle = null;
		agj(value);
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool HasStoredValue()
	{
		// agk's result decides whether a value is stored, and EnterMonitor and ExitMonitor lock on
		// that same result.
		return agk() != null;
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	internal static void AcquireLockDepth()
	{
		// The first acquire creates the stored object and resets the depth to 0; every call then
		// adds one, so each call must be paired with a ReleaseLockDepth.
		if (!HasStoredValue())
		{
			SetStoredValue(new object());
			LockDepth = 0;
		}
		// Example: three acquires and two releases leave LockDepth at 1, and agl has not yet been
		// called.
		LockDepth++;
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	internal static void ReleaseLockDepth()
	{
		LockDepth--;
		// When the depth returns to 0 the stored value is released through agl; releasing more
		// times than acquiring drives the depth below zero, and agl is not called again.
		if (LockDepth == 0)
		{
			agl();
		}
	}

	[SecurityCritical]
	[DebuggerStepThrough]
	internal static void EnterMonitor()
	{
		// Monitor.Enter throws ArgumentNullException on a null object; TryEnterMonitor avoids this
		// by checking HasStoredValue first.
		Monitor.Enter(agk());
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	internal static void ExitMonitor()
	{
		// Monitor.Exit throws SynchronizationLockException when the current thread does not hold
		// the lock.
		Monitor.Exit(agk());
	}

	[DebuggerStepThrough]
	[return: MarshalAs(UnmanagedType.U1)]
	[SecurityCritical]
	internal static bool TryEnterMonitor()
	{
		bool result = false;
		// With no stored value there is nothing to lock on, so the monitor is skipped and false is
		// returned; callers must only call TryExitMonitor after a true result here.
		if (HasStoredValue())
		{
			// EnterMonitor blocks until the lock is free, so a true result always means the lock
			// is held.
			EnterMonitor();
			result = true;
		}
		return result;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	[DebuggerStepThrough]
	[SecurityCritical]
	internal static bool TryExitMonitor()
	{
		bool result = false;
		if (HasStoredValue())
		{
			// Exits whenever a value is stored, whether or not this thread entered, so the pairing
			// rule noted in TryEnterMonitor must hold.
			ExitMonitor();
			result = true;
		}
		return result;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	[DebuggerStepThrough]
	[SecurityCritical]
	internal static bool EnsureStoredValue()
	{
		// Each call adds one to LockDepth even when the result is false, so every call needs a
		// matching ReleaseStoredValue.
		AcquireLockDepth();
		return HasStoredValue();
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	internal static void ReleaseStoredValue()
	{
		ReleaseLockDepth();
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	internal unsafe static int _initatexit_m()
	{
		bool flag = true;
		int result = 0;
		// When EnsureStoredValue returns false, the list fields keep their old values and 0 is
		// returned.
		if (EnsureStoredValue() == flag)
		{
			// 256 bytes hold 32 pointer-sized entries of 8 bytes each, which matches the list size
			// of 32 stored below.
			IntPtr intPtr = Marshal.AllocHGlobal(256);
			// The list start is kept encoded with EncodePointer and must be passed through
			// DecodePointer before use; the end pointer starts equal to the start because the list
			// is empty.
			zl = (delegate*<void>*)EncodePointer(intPtr.ToPointer());
			zp = zl;
			zm = 32uL;
			result = 1;
		}
		return result;
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	internal unsafe static int _initatexit_app_domain()
	{
		bool flag = true;
		if (EnsureStoredValue() == flag)
		{
			// Same layout as _initatexit_m: 256 bytes, 32 entries of 8 bytes, begin equal to end
			// while the list is empty.
			IntPtr intPtr = Marshal.AllocHGlobal(256);
			__onexitbegin_app_domain = (delegate*<void>*)EncodePointer(intPtr.ToPointer());
			__onexitend_app_domain = __onexitbegin_app_domain;
			__exit_list_size_app_domain = 32uL;
		}
		// Unlike _initatexit_m, this returns 1 even when EnsureStoredValue fails and no list is
		// allocated.
		return 1;
	}

	[DebuggerStepThrough]
	internal static ModuleHandle GetThisModuleHandle()
	{
		// typeof(ThisModule).Module is the module that defines ThisModule, and
		// ResolveMethodPointer resolves its tokens against it.
		return typeof(ThisModule).Module.ModuleHandle;
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	internal unsafe static delegate*<void*> ResolveMethodPointer(delegate*<void*> methodToken)
	{
		// The pointer value is a metadata method token, not an address; it is resolved against
		// this module to get the real function pointer.
		int token = (int)(nint)methodToken;
		ModuleHandle moduleHandle = GetThisModuleHandle();
		// Example: a pointer value of 0x06000012 becomes token 0x06000012, whose top byte 0x06
		// selects the MethodDef table, and it is resolved in this module.
		RuntimeMethodHandle runtimeMethodHandle = moduleHandle.ResolveMethodHandle(token);
		IntPtr functionPointer = runtimeMethodHandle.GetFunctionPointer();
		// GetFunctionPointer gives the method's entry address, which is returned typed as a
		// function pointer.
		return (delegate*<void*>)functionPointer.ToPointer();
	}
}
