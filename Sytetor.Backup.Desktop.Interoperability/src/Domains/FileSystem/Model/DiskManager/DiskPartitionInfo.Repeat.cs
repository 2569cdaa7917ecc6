/*
 * Plain data holder for one volume that puts three groups of values in one object: volume fields
 * such as capacity, free space, label and drive letter, Partition-prefixed fields from the
 * underlying partition, and LogicalDisk-prefixed fields. The System.IO import supplies the
 * DriveType enum used by LogicalDiskDriveType.
 */
using System.IO;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.DiskManager
{
    public class DiskPartitionInfo
    {

        public string DeviceId { get; set; }

        /// <summary>
        /// This SerialNumber is numeric, unlike the string SerialNumber of DiskInfo and the string
        /// LogicalDiskVolumeSerialNumber below.
        /// </summary>
        public ulong SerialNumber { get; set; }

        public bool BootVolume { get; set; }

        public bool SystemVolume { get; set; }

        public ulong Capacity { get; set; }

        public ulong FreeSpace { get; set; }

        public string Caption { get; set; }

        public string Label { get; set; }

        public string Name { get; set; }

        public string DriveLetter { get; set; }

        public string FileSystem { get; set; }

        public DateTime? InstallDate { get; set; }

        public string Status { get; set; }


        /// <summary>
        /// Value-type fields in this group are nullable, so they can stay unset when no partition
        /// data is filled in. PartitionType is not nullable and then holds its enum default.
        /// </summary>
        public string PartitionUuid { get; set; }

        public uint? PartitionIndex { get; set; }

        public bool? PartitionBootable { get; set; }

        public bool? PartitionBootPartition { get; set; }

        public bool? PartitionPrimaryPartition { get; set; }

        public PartitionType PartitionType { get; set; }

        public ulong? PartitionSize { get; set; }

        public string PartitionName { get; set; }

        public string PartitionCaption { get; set; }

        public string PartitionDeviceId { get; set; }

        public uint? PartitionDiskIndex { get; set; }

        /// <summary>
        /// This doesn't relate to partition
        /// </summary>
        public DriveType LogicalDiskDriveType { get; set; }

        /// <summary>
        /// This doesn't relate to partition
        /// </summary>
        public string LogicalDiskDescription { get; set; }

        /// <summary>
        /// This doesn't relate to partition
        /// </summary>
        public string LogicalDiskVolumeName { get; set; }

        /// <summary>
        /// This doesn't relate to partition
        /// </summary>
        public string LogicalDiskVolumeSerialNumber { get; set; }
    }
}
