/*
 * Builds the application manager's messages: a heartbeat snapshot of the machine and its backup
 * state, a configuration update request and an application status change request. The heartbeat
 * first has the folder backup service sync monitored folder modify dates. It then gathers
 * per-folder file statistics from the file repository and free-space checks for drives holding
 * backup-related directories. It adds file totals from local root folders and host, OS and time
 * zone details. The other two methods only copy their arguments into new message objects.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Audit;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.HeartBeat;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Model;
using System.Net;
using System.Net.NetworkInformation;
using Sytetor.Backup.Desktop.Interoperability.Base.Configuration;
using System.Net.Sockets;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace Sytetor.Backup.Desktop.ApplicationManager.Factory
{
    public class ApplicationManagerMessageFactory : Interoperability.Base.Encapsulation.Service.ServiceMessageFactory, IApplicationManagerMessageFactory
    {
        /// <summary>
        /// The folder backup service also supplies the context (message factory, lookups,
        /// configuration) that the heartbeat reads.
        /// </summary>
        private readonly Interoperability.Domains.FolderBackup.Service.IFolderBackupService _folderBackupService;
        private readonly Interoperability.Base.Repository.IDataEntityRepository<Interoperability.Domains.DataAccess.Model.Folder, long> _folderRepository;
        private readonly Interoperability.Base.Repository.IDataEntityRepository<Interoperability.Domains.DataAccess.Model.File, long> _fileRepository;
        private readonly IDataEntityRepository<DatabaseBackupTask, long> _databaseBackupTaskRepository;

        public ApplicationManagerMessageFactory(Interoperability.Domains.FolderBackup.Service.IFolderBackupService folderBackupService, IDataEntityRepository<Interoperability.Domains.DataAccess.Model.Folder, long> folderRepository,
            Interoperability.Base.Repository.IDataEntityRepository<Interoperability.Domains.DataAccess.Model.File, long> fileRepository,
            IDataEntityRepository<DatabaseBackupTask, long> databaseBackupTaskRepository)
        {
            this._folderBackupService = folderBackupService;
            this._folderRepository = folderRepository;
            this._fileRepository = fileRepository;
            this._databaseBackupTaskRepository = databaseBackupTaskRepository;
        }

        /// <summary>
        /// Steps run in sequence: sync folder dates, collect folder statistics, evaluate drives,
        /// resolve the local address, total root folder counts, then read host and OS details.
        /// Free-text values are cut to fixed lengths before being returned.
        /// </summary>
        public async Task<HeartBeatInfo> CreateHeartBeatAsync(string applicationVersion, Interoperability.Domains.Common.Platform currentPlatform)
        {
            // Runs before the folder query so each folder's stored LastModifiedAt is current when
            // GetHeartBeatFolderItemAsync compares it with the directory's write time.
            await this._folderBackupService.SyncMonitoredFolderLastModifyDates(this._folderBackupService.Context.MessageFactory.CreateServiceRequest(this));

            IEnumerable<Interoperability.Domains.DataAccess.Model.Folder> monitoredFolders = await this._folderRepository.QueryAsync(folder => folder.DeletedAt == null
                    && folder.ManagedType == ManagedType.Monitored
                    && folder.MonitoringStatus == MonitoringStatus.Open);

            // Select is lazy, so ToList starts each folder's task and then blocks on it before
            // moving to the next. Folders are therefore processed one at a time, in query order.
            var folders = monitoredFolders.Select(GetHeartBeatFolderItemAsync).Select(item =>
            {
                item.Wait();

                return item.Result;
            }).ToList();

            // Ids of task statuses counted as active; used below to pick which database backup
            // tasks get their temp directory checked.
            IEnumerable<long> activeTaskStatusLookupIds = this._folderBackupService.Context.Data.Lookup.ActiveTaskStatusLookups.Select(lookup => lookup.Id);

            // Falls back to a "Database" folder under the workspace when no client policy path is
            // configured.
            string sqlDirectoryPath = this._folderBackupService?.Context?.Configuration?.ClientPolicy?.SqlBackupDirectoryPath ?? Path.Join(IRuntimeInfo.WorkspacePathS, "Database");
            
            // Lower limits for a drive's free space: below 1 GB or below 3% of total size the
            // drive is reported as low.
            long freeSpaceThresholdInGb = 1;
            int freeSpaceThresholdInPercent = 3;

            // Each entry records a type code, a display label, a name, the directory path and the
            // drive holding that path. 'A' is the agent workspace and 'D' the default database
            // backup directory.
            var specialSubjects = new List<(char Type, string TypeName, string Name, string Path, DriveInfo Drive)>()
            {
                ('A', "Agent", new DirectoryInfo(IRuntimeInfo.WorkspacePathS).Name, IRuntimeInfo.WorkspacePathS, new DriveInfo(new DirectoryInfo(IRuntimeInfo.WorkspacePathS).Root.FullName)),
                ('D', "Database Backup Tasks That Use Default Database Backup Directory", new DirectoryInfo(sqlDirectoryPath).Name, sqlDirectoryPath, new DriveInfo(new DirectoryInfo(sqlDirectoryPath).Root.FullName))
            };
            
            // Only tasks with a non-blank temp directory and an active status are included,
            // because the path is needed to find the drive.
            IEnumerable<DatabaseBackupTask> databaseBackupTasks = await this._databaseBackupTaskRepository.QueryAsync(task => !string.IsNullOrWhiteSpace(task.BackupTempDirectory) && activeTaskStatusLookupIds.Contains(task.StatusTypeId));

            // Task entries get type 'T' and a name of CloudId and task name. Union drops duplicate
            // entries from the combined list.
            List<(char Type, string TypeName, string Name, string Path, DriveInfo Drive)> subjectDirectories = specialSubjects.Union(databaseBackupTasks.Select(task => ('T', "Database Backup Task", $"{task.CloudId}-{task.Task.Name}", task.BackupTempDirectory, new DriveInfo(new DirectoryInfo(task.BackupTempDirectory).Root.FullName)))).ToList();

            // Only directories that exist decide which drives are reported, and each drive name
            // appears once. The per-drive Directories list, however, includes every subject on
            // that drive, whether its path exists or not.
            var drives = subjectDirectories
                .Where(directory => Directory.Exists(directory.Path))
                .Select(item => item.Drive.Name)
                .Distinct()
                .Select(driveName =>
                {
                    // A fresh DriveInfo is built from the name so sizes are read at this moment.
                    DriveInfo drive = new(driveName);

                    // Condition checks the absolute limit first. Example: a 500 GB drive with 10
                    // GB free passes the 1 GB check (10 GB ≥ 1073741824 bytes), but 10/500 = 2% is
                    // below 3%, giving "Has free space less than 3%".
                    return new
                    {
                        Name = driveName,
                        drive.TotalSize,
                        drive.AvailableFreeSpace,
                        UsedSpacePercentage = ((double)drive.AvailableFreeSpace * 100) / drive.TotalSize,
                        Condition = drive.AvailableFreeSpace < freeSpaceThresholdInGb * 1024 * 1024 * 1024
                            ? $"Has free space less than {freeSpaceThresholdInGb} GB"
                            : drive.AvailableFreeSpace * 100d / drive.TotalSize < freeSpaceThresholdInPercent
                                ? $"Has free space less than {freeSpaceThresholdInPercent}%"
                                : "Ok",
                        Directories = subjectDirectories
                            .Where(directory => directory.Drive.Name == driveName)
                            .OrderBy(directory => directory.Type)
                            .Select(directory =>
                            {
                                // Entries are ordered by type code, so 'A' comes before 'D' and
                                // 'D' before 'T'. Only 'T' entries append the quoted task name to
                                // the label.
                                return new
                                {
                                    Name = directory.TypeName + (directory.Type == 'T'
                                        ? $" '{directory.Name}'"
                                        : string.Empty),
                                    Path = directory.Path
                                };
                            }).ToList()
                    };
                }).ToList();

            var localHostAddress = string.Empty;

            try
            {
                // Takes the first IPv4 address of the local host. If resolution fails, or no IPv4
                // address exists (FirstOrDefault yields null and ToString throws), the catch
                // supplies a fixed value instead.
                var localIpAddress = Dns.GetHostEntry(Dns.GetHostName());
                IPAddress[] ipAddresses = localIpAddress.AddressList;
                localHostAddress = ipAddresses
                    .FirstOrDefault(x => x.AddressFamily == AddressFamily.InterNetwork)
                    .ToString();
            }
            catch
            {
                localHostAddress = "172.10.10.10";
            }


            long monitoredFileCount = 0;
            long scannedFileCount = 0;

            // Asks for local root folders only; their counts are summed into machine-wide
            // monitored and scanned file totals.
            IServiceRequest<RootFoldersQuery> request = this.CreateServiceRequest(this,
                this._folderBackupService.Context.MessageFactory.CreateRootFoldersQuery(AssetOriginFilter.Local));

            foreach (Interoperability.Domains.FolderBackup.Model.MonitoredFolder item in (await this._folderBackupService.GetRootFoldersAsync(request)).Data)
            {
                monitoredFileCount += item.MonitoredFileCount;
                scannedFileCount += item.TotalFileCount;
            }

            var computerName = Environment.MachineName;

            var domainName = IPGlobalProperties.GetIPGlobalProperties().DomainName;
            var osName = "";
            var releaseVersion = 22000;
            if (currentPlatform == Platform.Windows)
            {
                try
                {
                    // Reads the product name from the registry and appends the process
                    // architecture, separated by a slash.
                    osName = $"{Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion", "ProductName", null)}/{RuntimeInformation.OSArchitecture}";

                    try
                    {
                        // When the build number is at or above releaseVersion, "10" in the name is
                        // replaced by "11". A missing or non-numeric build value is ignored and
                        // the product name is kept.
                        if (System.Convert.ToInt64(Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion", "CurrentBuild", null).ToString()) >= releaseVersion)
                        {
                            osName = osName.Replace("10", "11");
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
                catch
                {
                    // Reached when the product name cannot be read; the architecture is still
                    // reported.
                    osName = $"Not Available/{RuntimeInformation.OSArchitecture}";
                }
            }
            else
            {
                // On other platforms the runtime's OS description is used instead of the registry.
                osName = $"{RuntimeInformation.OSDescription}/{RuntimeInformation.OSArchitecture}";
            }

            var timeZone = TimeZoneInfo.Local;

            // Strings longer than the limit keep only their first characters: a 120-character
            // computer name becomes its first 100 characters. HasLowFreeSpaceDrives is true when
            // any reported drive has a condition other than "Ok".
            HeartBeatInfo model = new()
            {
                ComputerName = computerName.Length <= 100 ? computerName : computerName.Remove(100),
                DomainName = domainName.Length <= 100 ? domainName : domainName.Remove(100),
                OS = osName.Length <= 100 ? osName : osName.Remove(100),
                LocalIpAddress = localHostAddress.Length <= 20 ? localHostAddress : localHostAddress.Remove(20),
                InstallationVersion = applicationVersion.Length <= 10 ? applicationVersion : applicationVersion.Remove(10),
                MonitoredFileCount = monitoredFileCount,
                ScannedFileCount = scannedFileCount,
                MonitoredFolders = folders,
                HasLowFreeSpaceDrives = drives.Any(drive => drive.Condition != "Ok"),
                DriveDetails = drives,
                TimeZone = new
                {
                    OffsetInHours = Convert.ToInt32(timeZone.BaseUtcOffset.TotalHours),
                    StandardName = timeZone.StandardName,
                    DisplayName = timeZone.DisplayName
                }
            };

            return model;
        }

        /// <summary>
        /// Copies the arguments into a new message; no validation is done here.
        /// </summary>
        public ConfigurationUpdateRequestMessage CreateConfigurationUpdateRequestMessage(IConfigurationObject configuration, Interoperability.Domains.Configuration.Model.ConfigurationSource configurationSource, bool freezeApplicationDuringUpdate, bool updateGlobalConfigurationSource)
        {
            ConfigurationUpdateRequestMessage message = new()
            {
                NewConfiguration = configuration,
                ConfigurationSource = configurationSource,
                FreezeApplicationDuringUpdate = freezeApplicationDuringUpdate,
                UpdateGlobalConfigurationSource = updateGlobalConfigurationSource
            };

            return message;
        }

        /// <summary>
        /// Copies the arguments into a new message; bypassLicenseCheck goes into the
        /// ByPassLicenseCheck property.
        /// </summary>
        public ApplicationStatusChangeRequest CreateApplicationStatusChangeRequestMessage(object requester, Interoperability.Domains.Application.Model.ApplicationStatus newStatus, Interoperability.Domains.Application.Model.ApplicationStatusMode newStatusMode, string? newStatusDescription, bool publishStatusChangeEvent, bool bypassLicenseCheck)
        {
            ApplicationStatusChangeRequest message = new()
            {
                Requester = requester,
                NewStatus = newStatus,
                NewStatusMode = newStatusMode,
                NewStatusDescription = newStatusDescription,
                ByPassLicenseCheck = bypassLicenseCheck,
                PublishStatusChangeEvent = publishStatusChangeEvent
            };

            return message;
        }

        /// <summary>
        /// Runs ten separate repository queries for one folder. Monitored (open) and filtered (not
        /// open) files together make up the non-deleted files, synched files are a subset of
        /// monitored ones, and removed files are the deleted ones. Each count is paired with a
        /// byte-length sum over the same filter.
        /// </summary>
        private async Task<object> GetHeartBeatFolderItemAsync(Interoperability.Domains.DataAccess.Model.Folder folder)
        {
            string folderPath = folder.Path;
            long folderId = folder.Id;
            long? folderCloudId = folder.CloudId;
            int fileCount = await this._fileRepository.CountAsync(file => file.MonitoredFolderId == folder.Id && file.DeletedAt == null);
            int monitoredFileCount = await this._fileRepository.CountAsync(file => file.MonitoredFolderId == folder.Id && file.DeletedAt == null && file.MonitoringStatus == MonitoringStatus.Open);
            int synchedFileCount = await this._fileRepository.CountAsync(file => file.MonitoredFolderId == folder.Id && file.DeletedAt == null && file.MonitoringStatus == MonitoringStatus.Open && file.SynchedAt != null);
            int filteredFileCount = await this._fileRepository.CountAsync(file => file.MonitoredFolderId == folder.Id && file.DeletedAt == null && file.MonitoringStatus != MonitoringStatus.Open);
            int removedFileCount = await this._fileRepository.CountAsync(file => file.MonitoredFolderId == folder.Id && file.DeletedAt != null);
            long totalFileLength = await this._fileRepository.SumAsync(file => file.Length, file => file.MonitoredFolderId == folder.Id && file.DeletedAt == null);
            long monitoredTotalFileLength = await this._fileRepository.SumAsync(file => file.Length, file => file.MonitoredFolderId == folder.Id && file.DeletedAt == null && file.MonitoringStatus == MonitoringStatus.Open);
            long synchedTotalFileLength = await this._fileRepository.SumAsync(file => file.Length, file => file.MonitoredFolderId == folder.Id && file.DeletedAt == null && file.MonitoringStatus == MonitoringStatus.Open && file.SynchedAt != null);
            long filteredTotalFileLength = await this._fileRepository.SumAsync(file => file.Length, file => file.MonitoredFolderId == folder.Id && file.DeletedAt == null && file.MonitoringStatus != MonitoringStatus.Open);
            long removedTotalFileLength = await this._fileRepository.SumAsync(file => file.Length, file => file.MonitoredFolderId == folder.Id && file.DeletedAt != null);

            return new
            {
                Path = folderPath,
                FolderId = folderId,
                FolderCloudId = folderCloudId,
                FileCount = fileCount,
                MonitoredFileCount = monitoredFileCount,
                SynchedFileCount = synchedFileCount,
                FilteredFileCount = filteredFileCount,
                RemovedFileCount = removedFileCount,
                TotalFileLength = totalFileLength,
                MonitoredTotalFileLength = monitoredTotalFileLength,
                SynchedTotalFileLength = synchedTotalFileLength,
                FilteredTotalFileLength = filteredTotalFileLength,
                RemovedTotalFileLength = removedTotalFileLength,
                LastModifyDateTime = new[]
                {
                    folder.LastModifiedAt.HasValue ? folder.LastModifiedAt.GetValueOrDefault() : DateTime.MinValue,
                    new DirectoryInfo(folder.Path).LastWriteTimeUtc
                }.Max()
            };
        }
    }
}
