// Stand-in declarations of the native types that the imaging half of BraleLix's native module
// (BraleLix/src/Module1.cs and GarvaNo) names: the engine's own structs, and the C runtime, C++/CLI
// start-up and Win32 header structs that the C++/CLI wrapper was compiled against. The engine and
// those headers can't be had here. A type the wrapper only points at or passes on is opaque (its
// Size is the header's where that is public, else a placeholder); fields are given only where the
// wrapper reads them, in the layout that alnemex_image_lib.c (the engine's stand-in) uses.
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 8)] public struct Alnemex_Image_Converter_Transmitter { }
[StructLayout(LayoutKind.Sequential, Size = 32)] internal struct Alnemex_Image_Lib_Version_Information { }
[StructLayout(LayoutKind.Sequential, Size = 8)] public struct Alnemex_Storage_Cleaner { }
[StructLayout(LayoutKind.Sequential, Size = 8)] public struct Alnemex_Win32_Local_Restore_Source { }
[StructLayout(LayoutKind.Sequential, Size = 8)] internal struct Backup_Context { }
[StructLayout(LayoutKind.Sequential, Size = 24)] internal struct BitmapCursor { }
[StructLayout(LayoutKind.Sequential, Size = 8)] internal struct Compact_FS_Entry { }
[StructLayout(LayoutKind.Sequential, Size = 24)] internal struct CopyCursor { }
[StructLayout(LayoutKind.Sequential, Size = 24)] internal struct DiskMapEntry { }
[StructLayout(LayoutKind.Sequential, Size = 8)] public struct Disk_Copy_Context { }
[StructLayout(LayoutKind.Sequential, Size = 8)] internal struct FS_Context { }
[StructLayout(LayoutKind.Sequential, Size = 8)] internal struct File { }
[StructLayout(LayoutKind.Sequential, Size = 8)] internal struct File_View { }
[StructLayout(LayoutKind.Sequential, Size = 8)] internal struct HandleWrapper { }
[StructLayout(LayoutKind.Sequential, Size = 16)] internal struct IO_Result { }
[StructLayout(LayoutKind.Sequential, Size = 8)] internal struct Image_Restore_Reciever_Pipe { }
[StructLayout(LayoutKind.Sequential, Size = 8)] public struct Image_Validation_Context { }
[StructLayout(LayoutKind.Sequential, Size = 8)] internal struct LanguageSupport { }
[StructLayout(LayoutKind.Sequential, Size = 8)] internal struct Linear_Allocator { }
[StructLayout(LayoutKind.Sequential, Size = 8)] public struct Local_File_Browse_Context { }
[StructLayout(LayoutKind.Sequential, Size = 8)] internal struct Local_File_Restore_Context { }
[StructLayout(LayoutKind.Sequential, Size = 8)] public struct Local_Mass_File_Restore_Context { }
[StructLayout(LayoutKind.Sequential, Size = 8)] internal struct Metadata_Loading_Options { }
[StructLayout(LayoutKind.Sequential, Size = 8)] internal struct Mutex { }
[StructLayout(LayoutKind.Sequential, Size = 4)] internal struct Progress { }
[StructLayout(LayoutKind.Sequential, Size = 16)] internal struct Read_Backup_Result { }
[StructLayout(LayoutKind.Sequential, Size = 8)] public struct Restore_Operation { }
[StructLayout(LayoutKind.Sequential, Size = 8)] internal struct Semaphore { }
[StructLayout(LayoutKind.Sequential, Size = 8)] internal struct Ticket_Mutex { }
[StructLayout(LayoutKind.Sequential, Size = 8)] public struct Volume_Copy_Context { }
[StructLayout(LayoutKind.Sequential, Size = 24)] internal struct WriteCursor { }
[StructLayout(LayoutKind.Sequential, Size = 8)] internal struct disk_information { }
internal class ThisModule { }
internal enum File_Access_Flags { }
internal enum File_Share_Flags { }
internal enum File_Extra_Flags { }
internal enum File_Open_Flags { FILE_OPEN_ONLY, FILE_CREATE_ALWAYS }
internal enum __scrt_native_startup_state { __scrt_native_startup_not_initialized }

[StructLayout(LayoutKind.Sequential)]
internal struct Terminate_Backup_Result
{
	[MarshalAs(UnmanagedType.U1)] public bool success;
}

[StructLayout(LayoutKind.Sequential)]
internal unsafe struct FS_Extension_Search_Result
{
	public FS_Extension_Search_File* files;
	public ulong count;
	[MarshalAs(UnmanagedType.U1)] public bool error;
	public sbyte* error_description;
}

[StructLayout(LayoutKind.Sequential)]
internal unsafe struct FS_Extension_Search_File
{
	public sbyte* name;
	public ulong size;
	public ulong non_recursive_child_count;
	public bool is_directory;
	public bool is_compressed;
	public bool is_hidden;
	public bool is_encrypted;
	public _SYSTEMTIME creation_date;
	public _SYSTEMTIME modification_date;
}

// Win32 and C runtime header structs
[StructLayout(LayoutKind.Sequential)]
internal struct _SYSTEMTIME
{
	public ushort wYear;
	public ushort wMonth;
	public ushort wDayOfWeek;
	public ushort wDay;
	public ushort wHour;
	public ushort wMinute;
	public ushort wSecond;
	public ushort wMilliseconds;
}

/// <summary>
/// This, like the other Win32 and C runtime structs declared with only a Size, has no fields. The
/// Win32 header's struct has named members, so here the wrapper can only pass it on or point at it,
/// and no member can be read through it.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 16)] internal struct _EXCEPTION_POINTERS { }
[StructLayout(LayoutKind.Sequential, Size = 8)] internal struct _Iterator_base12 { }
[StructLayout(LayoutKind.Sequential, Size = 8)] internal struct _LARGE_INTEGER { }
[StructLayout(LayoutKind.Sequential, Size = 8)] internal struct _LUID { }
[StructLayout(LayoutKind.Sequential, Size = 32)] internal struct _OVERLAPPED { }
[StructLayout(LayoutKind.Sequential, Size = 8)] internal struct _RTL_SRWLOCK { }
[StructLayout(LayoutKind.Sequential, Size = 24)] internal struct _SECURITY_ATTRIBUTES { }
[StructLayout(LayoutKind.Sequential, Size = 48)] internal struct _SYSTEM_INFO { }
[StructLayout(LayoutKind.Sequential, Size = 16)] internal struct _TOKEN_PRIVILEGES { }
[StructLayout(LayoutKind.Sequential, Size = 592)] internal struct _WIN32_FIND_DATAW { }
[StructLayout(LayoutKind.Sequential, Size = 8)] internal struct _iobuf { }
[StructLayout(LayoutKind.Sequential, Size = 16)] internal struct __std_exception_data { }
/// <summary>
/// HINSTANCE__ in the Win32 header holds one int member. This stub keeps only its four-byte size
/// and declares no field.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 4)] internal struct HINSTANCE__ { }

// The C runtime's locale blocks, under the names the wrapper's decompiled form gives them
namespace Ucrt.Locale
{
	[StructLayout(LayoutKind.Sequential, Size = 8)] internal struct LocaleHandle { }
	[StructLayout(LayoutKind.Sequential, Size = 8)] internal struct LocaleInfo { }
}

namespace Vcrt.Locale
{
	[StructLayout(LayoutKind.Sequential, Size = 8)] internal struct LocaleTable { }
}

namespace Xcrt.Locale
{
	[StructLayout(LayoutKind.Sequential, Size = 8)] internal struct LocaleData { }
}

namespace Ycrt.Locale
{
	[StructLayout(LayoutKind.Sequential, Size = 8)] internal struct LocaleRecord { }
}

namespace Zcrt.Locale
{
	[StructLayout(LayoutKind.Sequential, Size = 8)] internal struct LocaleIndex { }
}

// C++/CLI's placement-new tag and msclr's char buffer
namespace e
{
	[StructLayout(LayoutKind.Sequential, Size = 1)] internal struct __clr_placement_new_t { }
}

namespace msclr.interop.details
{
	[StructLayout(LayoutKind.Sequential, Size = 8)] internal struct ProxyHandle { }
}
