/*
 * Plain data types with no methods: enums for disk kind, compression, backup kind and error codes,
 * and field-only classes that carry backup metadata, image chains, restore and search results,
 * progress counters and version details. Callers fill the fields and read them back.
 * BackupInformation nests a BackupContext and two BG_CLR_Date values, while the chain,
 * search-result and restore-state classes hold lists of these records. LocalRestoreSource and
 * NarStorageCleaner also keep a raw pointer next to their error fields.
 */
using System;
using System.Collections.Generic;

namespace GarvaNo
{
    public enum DISK_TYPE
    {
        DT_CRIT_VOL,
        DT_USER_DATA,
        DT_NULL
    }
    public enum NAR_COMPRESSION_TYPE
    {
        NCT_None,
        NCT_Lz4,
        NCT_Lz4hc,
        /// <summary>
        /// Placed last with no explicit value, this member equals 3, the count of the members
        /// before it (0, 1 and 2), so new compression kinds must go above it to keep that count
        /// right.
        /// </summary>
        NCT_NUM_COMPRESSION_TYPES
    }

    public enum Backup_Type
    {
        BU_USERDATA,
        BU_FILE,
        BU_VOLUME,
        BU_DISK
    }


    /// <summary>
    /// Only RE_NONE has an explicit value; every later member counts up from it
    /// (RE_SAVING_PARTITION_FAILED is 1, RE_OPENIN_FILE_FAILED is 2, and so on), so inserting or
    /// reordering a member renumbers all that follow.
    /// </summary>
    public enum RESTORE_ERROR
    {
        RE_NONE = 0,
        RE_SAVING_PARTITION_FAILED,
        RE_OPENIN_FILE_FAILED,
        RE_MAP_VIEW_FAILED,
        RE_RESET_FILE_POINTERS_FAILED,
        RE_READ_FILE_FAILED,
        RE_WRITING_SECTOR_FAILED,
        RE_FIND_FIRST_PARTITION_FAILED,
        RE_VERIFY_SECTOR_EQUAL_TOTAL,
        RE_NEXT_MORE_FILES,
        RE_SET_POINTER_MAX,
        RE_LOGIC_ERROR,
        RE_BETTER_BACKUP_IS_AVAILABLE,
        RE_FIND_FIRST_FAILED,
        RE_RESTORE_FILE_FIRST,
        RE_MOVE_FAILED,
        RE_BOOTICES_NEEDED,
        RE_BOOTICES_FAILED,
        RE_VALIDATION_FAILED,
        RE_UP_NEEDED,
        RE_UP_FAILED,
        RE_DECOMPRESS_FAILED,
        RE_FSEXT_INIT_FAILED,
        RE_FSEXT_BITMAP_READ_FAILURE,
        RE_WIN32_READ_FILE_FAILED,
        RE_FSEXT_ERROR,
        RE_USER_ERROR,
        RE_GENERAL_ERROR,
        RE_SMALLER_BACKUP,

    }
    /// <summary>
    /// FRE_Success has value 0, the default of any uninitialised enum field, so a new
    /// FileRestoreStateDetail reports success until its error field is assigned.
    /// </summary>
    public enum FILE_RESTORE_ERROR
    {
        FRE_Success,
        FRE_Filesystem_Failed,
        FRE_Failed_To_Mark_File_As_Restorable,
        FRE_Failed_To_Restore_File,
        FRE_GPT_Init_Failed,
        FRE_GPT_Failed_To_Restore_Attributes,
        FRE_MBR_Failed_To_Restore_Attributes,
        FRE_New_Order_Not_Decided,
        FRE_Lazy_Rewrite_Failed,
        FRE_Error_State_Not_Updated,
        FRE_Failed,
    }

    public enum NAR_STORAGE_CLEANER_ERROR
    {
        NSCE_Success,
        NSCE_Assert_Failure,
        NSCE_Taken,
        NSCE_Mapping_Failure,
        NSCE_Volume_Info_Failure,
        NSCE_Internal_Failure,
        NSCE_Internal_Too_Many_Processors,
        NSCE_Internal_Voume_Not_Mounted,
        NSCE_Location_Lock_Failed,
        /// <summary>
        /// NSCE_OK is 9 and distinct from NSCE_Success, which is 0, so a check against one of them
        /// does not match the other.
        /// </summary>
        NSCE_OK,
    }
    /// <summary>
    /// Reference fields (path, context and both dates) stay null and numeric fields stay zero until
    /// assigned; nothing here validates or links them.
    /// </summary>
    public class BackupInformation
    {        
        public String path;
        public uint crc32_of_the_metadata;
        public BackupContext context;
        public UInt64 binary_size;
        public UInt64 smallest_restorable_size;
        public BG_CLR_Date backup_begin_date;
        public BG_CLR_Date backup_end_date;
    };
    /// <summary>
    /// Each part is an unsigned 16-bit value from 0 to 65535 with no range check, so a default
    /// instance holds all zeros rather than a valid calendar date.
    /// </summary>
    public class BG_CLR_Date
    {
        public ushort year;
        public ushort month;
        public ushort day;
        public ushort hour;
        public ushort minute;
        public ushort second;
        public ushort millisecond;
    };
    public class BackupContext
    {
        /// <summary>
        /// Stored as a signed byte, this holds values from -128 to 127.
        /// </summary>
        public sbyte letter;
        public int version;
        public int synth_indice;
        public bool is_os_volume;
        public UInt64 cluster_size;
        public UInt64 volume_used_size;
        public UInt64 volume_total_size;
        public Backup_Type backup_type;
        public NAR_COMPRESSION_TYPE compression_type;
        public String chain_guid;

    }

    /// <summary>
    /// metadatas is null until a list is assigned, so code that enumerates it must handle null.
    /// </summary>
    public class BackupChain
    {
        public string chain_guid;
        public List<BackupInformation> metadatas;
    }

    public class ReadBackupResult
    {
        public UInt64 amount_filled;
        public UInt64 disk_read_size;
    }

    public class ImageChainElement
    {
        public string file_path;
        public BackupContext backup_context;
        public bool restorable;
    }

    public class ImageChain
    {
        public string guid;
        public List<ImageChainElement> versions;
    }

    public class TerminateBackupResult
    {
        public bool success;
        public string metadata_path;
    }

    public class FileRestoreFile {
        public string name;
        public uint file_id;
        public bool is_directory;
        public UInt64 file_size;
        public bool restorable;
        public BG_CLR_Date creation_date;
        public BG_CLR_Date modification_date;
    }
    public class FSExtensionSearchFile
    {
        public string name;
        public UInt64 size;
        public UInt64 non_recursive_child_count;
        public bool is_directory;
        public bool is_compressed;
        public bool is_hidden;
        public bool is_encrypted;
        public BG_CLR_Date creation_date;
        public BG_CLR_Date modification_date;
    }
    public class FSExtensionSearchResult
    {
        public List<FSExtensionSearchFile> files;
        public bool error;
        public string error_description;
    }

    public class FileRestoreStateDetail
    {
        public string file_name;
        public UInt64 file_size;
        public UInt64 processed_size;
        public string error_description;
        public FILE_RESTORE_ERROR error;
    }
    public class FileRestoreStateGeneral
    {
        public UInt64 total_size;
        public UInt64 restored_so_far;
        public UInt64 file_count;
        public UInt64 processed_file_count;
        /// <summary>
        /// The totals and file counts above are separate fields, not computed from this list, so
        /// they stay in step only if the writer updates both.
        /// </summary>
        public List<FileRestoreStateDetail> detailed_status;
    }

    public class LocalRestoreSource
    {
        /// <summary>
        /// A raw pointer needs an unsafe context to use; copying this object copies only the
        /// address, not the structure it points to.
        /// </summary>
        public unsafe Alnemex_Win32_Local_Restore_Source* source;
        public string error_description;
        public RESTORE_ERROR error_enum;
        /// <summary>
        /// Unlike most size fields in this file, this one is signed 64-bit.
        /// </summary>
        public System.Int64 bytes_to_write;
    }


    public class AdvanceLocalRestoreStreamResult {
        public string error_description;
        public RESTORE_ERROR error;
        public UInt64 bytes_transmitted;
    }

    public class NarDisk
    {
        public UInt64 TotalSize;
        public DISK_TYPE Type;
        public Int32 DiskID;
    }

    public class NarLibInformation
    {
        public Int64 Major;
        public Int64 Minor;
        public Int64 Patch;
        public string BuildDate;
    }
    public class NarStorageCleaner
    {
        /// <summary>
        /// A raw pointer; copying this object copies only the address.
        /// </summary>
        public unsafe Alnemex_Storage_Cleaner* cleaner;
        public UInt64 total_number_of_bytes_to_zero;
        public UInt64 zeroed_so_far;
        public string error_description;
        public NAR_STORAGE_CLEANER_ERROR error;
    }
}
