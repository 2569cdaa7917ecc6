/*
 * Plain data holder describing one physical disk: identifiers, hardware details, size,
 * partitioning scheme and the volumes found on it, each described by a DiskPartitionInfo.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.DiskManager
{
    public class DiskInfo
    {
        public string DeviceId { get; set; }

        public string Uuid { get; set; }

        public uint DiskIndex { get; set; }

        public string SerialNumber { get; set; }

        public string Path { get; set; }

        public string Caption { get; set; }

        public string Name { get; set; }

        public DateTime? InstallDate { get; set; }

        public string InterfaceType { get; set; }

        public bool MediaLoaded { get; set; }

        public string MediaType { get; set; }

        public string Model { get; set; }

        public string Status { get; set; }

        public ulong Size { get; set; }

        public uint NumberOfPartitions { get; set; }

        public PartitionType PartitioningType { get; set; }

        /// <summary>
        /// Volumes on this disk. NumberOfPartitions is set separately and is not computed from this
        /// sequence.
        /// </summary>
        public IEnumerable<DiskPartitionInfo> Volumes { get; set; }
    }
}
