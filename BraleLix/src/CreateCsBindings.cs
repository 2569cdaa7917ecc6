/// <summary>
/// Declares enumerations whose members each have an explicit value and a fixed underlying type
/// (int, byte, uint or short), so every member maps to a set number of a known width; the file
/// holds only these declarations and no logic.
/// </summary>
public enum Backup_Type : int {
    Diff = 0,
    Inc = 1,
}

public enum DISK_COPY_ERROR : int {
    NONE = 0,
    UNABLE_TO_LOCK_DISK = 1,
    SOURCE_CANT_FIT_TARGET = 2,
    UNABLE_TO_MAKE_DISK_OFFLINE = 3,
    READ_ERROR = 4,
    WRITE_ERROR = 5,
}

/// <summary>
/// The underlying type is byte, so each member fits in one byte, unlike the int-based enums.
/// </summary>
public enum DISK_TYPE : byte {
    MBR = 0,
    GPT = 1,
    RAW = 2,
}

public enum FILE_RESTORE_ERROR : int {
    NONE = 0,
    WRITE = 1,
    READ = 2,
    DIRECTORY_ERROR = 3,
    INTERNAL_ERROR = 4,
    CANT_OPEN_OUTPUT_FILE = 5,
    USER_REQUEST = 6,
    /// <summary>
    /// COUNT equals the number of members declared before it (NONE through USER_REQUEST, seven), so
    /// it is not a restore outcome itself.
    /// </summary>
    COUNT = 7,
}

public enum IMAGE_VALIDATION_STATUS : uint {
    VALIDATION_ONGOING = 0u,
    VALIDATION_SUCCESS = 1u,
    VALIDATION_ERROR = 2u,
}

public enum ALNEMEX_BACKUP_IMAGE_CONVERTER_ERROR : int {
    NONE = 0,
    UNABLE_TO_CREATE_TARGET_FILE = 1,
    WRITE_ERROR = 2,
    METADATA_DOES_NOT_EXIST = 3,
    UNABLE_TO_FIND_BACKUP_FILES = 4,
    INVALID_PARAMETERS = 5,
    INTERNAL = 6,
}

public enum ALNEMEX_BACKUP_IMAGE_CONVERTER_TYPE : int {
    NONE = 0,
    VHDX = 1,
    VMDK = 2,
}

/// <summary>
/// The underlying type is short, and the values do not rise in declaration order: DONT_COMPRESS is
/// -1, above ZSTD_VERY_LOW (-8) and ZSTD_LOW (-4), so numeric comparison does not follow the listed
/// order.
/// </summary>
public enum ALNEMEX_IMAGE_BACKUP_COMPRESSION_TYPE : short {
    DONT_COMPRESS = -1,
    ZSTD_VERY_LOW = -8,
    ZSTD_LOW = -4,
    ZSTD_MEDIUM = 0,
    ZSTD_HIGH = 10,
    ZSTD_EXTREME = 16,
}

public enum ALNEMEX_STORAGE_CLEANER_ERROR : int {
    NONE = 0,
    UNABLE_TO_QUERY_TARGET_SIZE = 1,
    UNABLE_TO_OPEN_TARGET = 2,
    WRITE_ERROR = 3,
}

public enum PARTITION_TYPE : int {
    INVALID = 0,
    BASIC_DATA = 1,
    ENTRY_UNUSED = 2,
    SYSTEM = 3,
    MSFT_RESERVED = 4,
    LDM_METADATA = 5,
    LDM_DATA = 6,
    RECOVERY = 7,
    ALNEMEX_EMPTY = 8,
}

public enum RESTORE_ERROR : int {
    None = 0,
    Read = 1,
    Write = 2,
    LenTooSmall = 3,
}

public enum VOLUME_COPY_ERROR : int {
    NONE = 0,
    VSS_INIT = 1,
    TARGET_INIT = 2,
    REGIONS_QUERY = 3,
    READ = 4,
    WRITE = 5,
    INVALID_REGION = 6,
}
