using System.IO;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.DiskManager;

/// <summary>
/// One logical disk and, when found, the partition beneath it. Nullable partition members stay null
/// when no partition details were found, so null means unknown rather than false or zero.
/// </summary>
public class DiskPartitionInfo
{
    /// <summary>
    /// Logical disk, identified by a device id (e.g.: "C:")
    /// </summary>
    public string DeviceId { get; set; }
    /// <summary>
    /// The volume serial number
    /// </summary>
    public ulong SerialNumber { get; set; }
    /// <summary>
    /// The partition is mounted on the root folder of the booted system ("/")
    /// </summary>
    public bool BootVolume { get; set; }
    /// <summary>
    /// The partition contains system files (e.g.: boot loader files)
    /// </summary>
    public bool SystemVolume { get; set; }
    /// <summary>
    /// The total disk space on the partition
    /// </summary>
    public ulong Capacity { get; set; }
    /// <summary>
    /// The amount of free space available on the partition
    /// </summary>
    public ulong FreeSpace { get; set; }
    public string Caption { get; set; }
    public string Label { get; set; }
    public string Name { get; set; }
    public string DriveLetter { get; set; }
    public string FileSystem { get; set; }
    /// <summary>
    /// Nullable, so a volume with no reported install date keeps null instead of DateTime.MinValue.
    /// </summary>
    public DateTime? InstallDate { get; set; }
    public string Status { get; set; }
    #region byUUID
    public string PartitionUuid { get; set; }
    #endregion
    #region byLDM
    /// <summary>
    /// Null means no index was found, which is distinct from index 0.
    /// </summary>
    public uint? PartitionIndex { get; set; }
    /// <summary>
    /// These three flags are nullable so that "not reported" stays distinct from false.
    /// </summary>
    public bool? PartitionBootable { get; set; }
    public bool? PartitionBootPartition { get; set; }
    public bool? PartitionPrimaryPartition { get; set; }
    /// <summary>
    /// Not nullable like its neighbours, so when no partition details are found this holds the
    /// enum's default value rather than an unknown marker.
    /// </summary>
    public PartitionType PartitionType { get; set; }
    /// <summary>
    /// Size is in bytes
    /// </summary>
    public ulong? PartitionSize { get; set; }
    /// <summary>
    /// Partition name; Windows and NTFS disk identifier
    /// </summary>
    public string PartitionName { get; set; }
    /// <summary>
    /// Partition caption (e.g.: "Disk #0, Partition #0")
    /// </summary>
    public string PartitionCaption { get; set; }
    /// <summary>
    /// Device identier of the disk that contains the partition (e.g.: "Disk #0, Partition #0")
    /// </summary>
    public string PartitionDeviceId { get; set; }
    /// <summary>
    /// Physical disk index of the disk containing the partition (e.g.: 0)
    /// </summary>
    public uint? PartitionDiskIndex { get; set; }
    #endregion  
    #region ByMH
    /// <summary>
    /// The underlying volume's drive type
    /// </summary>
    public DriveType LogicalDiskDriveType { get; set; }
    /// <summary>
    /// Volume description
    /// </summary>
    public string LogicalDiskDescription { get; set; }
    /// <summary>
    /// The volume's name
    /// </summary>
    public string LogicalDiskVolumeName { get; set; }
    /// <summary>
    /// The volume's serial number
    /// </summary>
    public string LogicalDiskVolumeSerialNumber { get; set; }
    #endregion
}
