/// <summary>
/// Numbers the failure codes a backup stream can report, from Error_NoError at 0 up to Error_Count
/// at 35; BackupStream keeps one of these in its error field next to a text description.
/// </summary>
public enum BACKUP_STREAM_ERROR
{
	Error_NoError = 0,
	Error_Read = 1,
	Error_SetFP = 2,
	Error_SizeOvershoot = 3,
	Error_Compression = 4,
	Error_ZeroRegion = 5,
	Error_UnableToLoadMetadata = 6,
	Error_UnableToCreateBackupContextForFullBackup = 7,
	Error_LogSizeCalculation = 8,
	Error_UnableToGetKernelFileSize = 9,
	Error_UnableToReadKernelFile = 10,
	Error_UnableToSetFPKernelFile = 11,
	Error_UnableToOpenKernelFile = 12,
	Error_BufferTooSmall = 13,
	Error_VolumeBitmapParser = 14,
	Error_Undefined = 15,
	Error_MFTINDXLCNParse = 16,
	Error_UnableToOpenVSSHandle = 17,
	Error_VSSDoSnapshotSet = 18,
	Error_VSSPrepareForBackup = 19,
	Error_VSSAddToSnapshotSet = 20,
	Error_VSSStartSnapshot = 21,
	Error_VSSGatherWriterMetadata = 22,
	Error_VSSSetBackupState = 23,
	Error_VSSSetContext = 24,
	Error_VSSInitialization = 25,
	Error_CouldntAttachVolume = 26,
	Error_KernelLogGuidMismatch = 27,
	Error_DriverNotLoaded = 28,
	Error_UsageErrorVSSAndDriverParameterMismatch = 29,
	Error_DontUseVSSOpenVolume = 30,
	Error_InvalidKernelLogSize = 31,
	Error_UnableToCreateFsTables = 32,
	Error_StringToGuidConversion = 33,
	Error_OutOfMemory = 34,
	/// <summary>
	/// Error_Count names no failure; it equals the number of codes 0 to 34 above it, so it can size
	/// a table indexed by code.
	/// </summary>
	Error_Count = 35
}
