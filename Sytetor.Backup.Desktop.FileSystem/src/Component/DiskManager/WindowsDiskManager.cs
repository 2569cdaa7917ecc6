using Autofac;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.DiskManager;

namespace Sytetor.Backup.Desktop.FileSystem.Component.DiskManager
{
    /// <summary>
    /// Reports the ready logical drives as the volumes of one disk. A volume has a drive letter
    /// only on Windows, where a drive's name starts with it ("C:\").
    /// </summary>
    public class WindowsDiskManager : ComponentBase<IFileSystemContext>, IDiskManager
    {
        public WindowsDiskManager(ILifetimeScope lifetimeScope) : base(lifetimeScope)
        {
        }

        public IEnumerable<DiskInfo> GetDisks()
        {
            var volumes = DriveInfo.GetDrives().Where(drive => drive.IsReady).Select(drive => new DiskPartitionInfo
            {
                Name = drive.Name,
                Label = drive.VolumeLabel,
                FileSystem = drive.DriveFormat,
                Capacity = (ulong)drive.TotalSize,
                FreeSpace = (ulong)drive.AvailableFreeSpace,
                DriveLetter = OperatingSystem.IsWindows() ? drive.Name[..1] : null,
                LogicalDiskDriveType = drive.DriveType
            }).ToList();

            return new[] { new DiskInfo { Name = Environment.MachineName, NumberOfPartitions = (uint)volumes.Count, Volumes = volumes } };
        }
    }
}
