/*
 * Builds the heartbeat status report and two plain request messages for the application manager.
 * The heartbeat first asks the folder backup service to refresh the stored last-modified dates of
 * monitored folders. It then gathers per-folder file counts and byte sums from the repositories,
 * and free-space figures for every drive that holds the workspace or a database backup directory.
 * Host, network, OS and time-zone details are added last, each trimmed to a fixed length. The
 * other two methods only copy their arguments into new message objects.
 */
using Autofac;
using Autofac.Core;
using Autofac.Features.AttributeFilters;
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using MonitoringStatus = Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.ManagedFileSystemEntry.ManagedFileSystemEntryMonitoringStatus;
using Sytetor.Backup.Desktop.Interoperability.Base.Audit;
using Sytetor.Backup.Desktop.Interoperability.Base.Configuration;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.HeartBeat;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Service;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading.Tasks;

namespace Sytetor.Backup.Desktop.ApplicationManager.Factory
{
    /// <summary>
    /// Adds heartbeat creation and application message construction to the shared service message
    /// factory behavior.
    /// </summary>
    public class ApplicationManagerMessageFactory : ServiceMessageFactory, IApplicationManagerMessageFactory
    {
        /// <summary>
        /// Supplies the service context: message factory, configuration, lookup data and the
        /// root-folder totals used by the heartbeat.
        /// </summary>
        private readonly IFolderBackupService _folderBackupService;
        private readonly IDataEntityRepository<Folder, long> _folderRepository;
        private readonly IDataEntityRepository<Interoperability.Domains.DataAccess.Model.File, long> _fileRepository;
        private readonly IDataEntityRepository<DatabaseBackupTask, long> _databaseBackupTaskRepository;

        /// <summary>
        /// Stores the injected dependencies as they are and checks none of them.
        /// </summary>
        public ApplicationManagerMessageFactory(IFolderBackupService folderBackupService, IDataEntityRepository<Folder, long> folderRepository, IDataEntityRepository<Interoperability.Domains.DataAccess.Model.File, long> fileRepository, IDataEntityRepository<DatabaseBackupTask, long> databaseBackupTaskRepository)
        {
            _folderBackupService = folderBackupService;
            _folderRepository = folderRepository;
            _fileRepository = fileRepository;
            _databaseBackupTaskRepository = databaseBackupTaskRepository;
        }

        /// <summary>
        /// Gathers the heartbeat figures in order: folder sync, per-folder statistics, drive space,
        /// IP address, root-folder totals, OS name, then the final object with its values trimmed.
        /// </summary>
        public async Task<HeartBeatInfo> CreateHeartBeatAsync(string applicationVersion, Platform currentPlatform)
        {
            // The per-folder LastModifiedDate below reads folder.LastModifiedAt, so the stored
            // dates are refreshed before the folders are queried.
            await _folderBackupService.SyncMonitoredFolderLastModifyDates(
                _folderBackupService.Context.MessageFactory.CreateServiceRequest(this));

            // Only folders matching FolderPredicates.IsActiveMonitoredRoot get per-folder
            // statistics.
            var folders = await _folderRepository.QueryAsync(FolderPredicates.IsActiveMonitoredRoot);
            
            // Each folder becomes an async lambda that awaits its ten repository queries one after
            // another.
            var monitorFolderData = folders.Select(async folder =>
            {
                var folderPath = folder.Path;
                var folderId = folder.Id;
                var folderCloudId = folder.CloudId;
                
                // Live means DeletedAt is null, so TotalFileCount equals MonitoredFileCount plus
                // NonMonitoredFileCount; 7 monitored and 3 non-monitored live files give 10.
                var allFileCount = await _fileRepository.CountAsync(file => file.MonitoredFolderId == folder.Id && file.DeletedAt == null);
                
                var monitoredFileCount = await _fileRepository.CountAsync(file =>
                        file.MonitoredFolderId == folder.Id && file.DeletedAt == null &&
                        file.MonitoringStatus == MonitoringStatus.Monitored);

                // Synched files are a subset of the monitored live files, so this count never
                // exceeds MonitoredFileCount.
                var synchedFileCount = await _fileRepository.CountAsync(file =>
                    file.MonitoredFolderId == folder.Id && file.DeletedAt == null &&
                    file.MonitoringStatus == MonitoringStatus.Monitored && file.SynchedAt != null);

                var nonMonitoredFileCount = await _fileRepository.CountAsync(file =>
                    file.MonitoredFolderId == folder.Id && file.DeletedAt == null &&
                    file.MonitoringStatus != MonitoringStatus.Monitored);

                // Deleted files are counted apart and are not part of TotalFileCount.
                var deletedFileCount = await _fileRepository.CountAsync(file =>
                    file.MonitoredFolderId == folder.Id && file.DeletedAt != null);
                
                // ByteSize sums every live file, while TotalFileByteSize below sums only the
                // monitored live ones; with 700 monitored bytes and 300 non-monitored bytes they
                // are 1000 and 700.
                var byteSize = await _fileRepository.SumAsync(file => file.Length,
                    file => file.MonitoredFolderId == folder.Id &&
                            file.DeletedAt == null);
                
                var totalFileByteSize = await _fileRepository.SumAsync(file => file.Length, file => file.MonitoredFolderId == folder.Id && file.DeletedAt == null && file.MonitoringStatus == MonitoringStatus.Monitored);
                
                var synchedFileByteSize = await _fileRepository.SumAsync(file => file.Length, file => file.MonitoredFolderId == folder.Id && file.DeletedAt == null && file.MonitoringStatus == MonitoringStatus.Monitored && file.SynchedAt != null);

                var nonMonitoredFileByteSize = await _fileRepository.SumAsync(file => file.Length,
                    file => file.MonitoredFolderId == folder.Id && file.DeletedAt == null && file.MonitoringStatus != MonitoringStatus.Monitored);

                var deletedFileByteSize = await _fileRepository.SumAsync(file => file.Length,
                    file => file.MonitoredFolderId == folder.Id && file.DeletedAt != null);

                // Each folder's anonymous object goes into the heartbeat list, so renaming a
                // property changes what the heartbeat carries.
                return new
                {
                    FolderPath = folderPath,
                    FolderId = folderId,
                    FolderCloudId = folderCloudId,
                    TotalFileCount = allFileCount,
                    MonitoredFileCount = monitoredFileCount,
                    SynchedFileCount = synchedFileCount,
                    NonMonitoredFileCount = nonMonitoredFileCount,
                    DeletedFileCount = deletedFileCount,
                    ByteSize = byteSize,
                    TotalFileByteSize = totalFileByteSize,
                    SynchedFileByteSize = synchedFileByteSize,
                    NonMonitoredFileByteSize = nonMonitoredFileByteSize,
                    DeletedFileByteSize = deletedFileByteSize,
                    LastModifiedDate = new[]
                    {
                        folder.LastModifiedAt ?? DateTime.MinValue,
                        new DirectoryInfo(folder.Path).LastWriteTimeUtc
                    }.Max()
                };
            }).Select(item =>
            {
                // Select is lazy, so ToList starts one folder's task and blocks on it before
                // starting the next, and the folders are handled one at a time.
                item.Wait();
                return item.Result;
            }).ToList();

            // A lazy sequence of active status ids, used to filter the database backup tasks
            // below.
            var activeTaskStatusLookupIds = _folderBackupService.Context.Data.Lookup.ActiveTaskStatusLookups.Select(lookup => lookup.Id);

            // Uses the client policy SQL backup path when it is set and not empty; otherwise, or
            // when any link in the chain is null, it uses a "Database" folder under the workspace.
            var defaultDatabaseBackupDirectory =
                _folderBackupService?.Context?.Configuration?.ClientPolicy?.SqlBackupDirectoryPath.ToNullIfEmpty()
                ?? Path.Join(IRuntimeInfo.WorkspacePathS, "Database");

            // A drive is flagged when its free space is under 1 GB or under 3 percent of its total
            // size.
            var freeSpaceThresholdInGb = 1L;
            var freeSpaceThresholdInPercent = 3;

            // Directories to check: the agent workspace ('A'), the default database backup
            // directory ('D'), and the temp directory of each active database backup task whose
            // path is a valid local path ('T').
            var subjectDirectories = new[]
            {
                new
                {
                    Type = 'A', TypeName = "Agent", Name = new DirectoryInfo(IRuntimeInfo.WorkspacePathS).Name,
                    Path = IRuntimeInfo.WorkspacePathS,
                    Drive = new DriveInfo(new DirectoryInfo(IRuntimeInfo.WorkspacePathS).Root.FullName)
                },
                new
                {
                    Type = 'D', TypeName = "Database Backup Tasks That Use Default Database Backup Directory",
                    Name = new DirectoryInfo(defaultDatabaseBackupDirectory).Name,
                    Path = defaultDatabaseBackupDirectory,
                    Drive = new DriveInfo(new DirectoryInfo(defaultDatabaseBackupDirectory).Root.FullName)
                }
            }.Union((await _databaseBackupTaskRepository.QueryAsync(task => !string.IsNullOrWhiteSpace(task.BackupTempDirectory) && activeTaskStatusLookupIds.Contains(task.StatusTypeId))).ToList()
                .Where(task => task.BackupTempDirectory != null && task.BackupTempDirectory.ToValidLocalPathOrNull() != null).Select(task => new
                {
                    Type = 'T',
                    TypeName = "Database Backup Task", Name = $"{task.CloudId}-{task.Task.Name}",
                    Path = task.BackupTempDirectory, Drive = new DriveInfo(new DirectoryInfo(task.BackupTempDirectory!).Root.FullName)
                })).ToList();
            
            // Only directories that exist add their drive, and each drive name appears once even
            // when several directories share it.
            var driveNames = subjectDirectories.
                Where(directory => Directory.Exists(directory.Path))
                .Select(item => item.Drive.Name).Distinct().ToList();
            
            // For each drive, the absolute threshold is checked before the percentage. For
            // example, a 500 GB drive with 10 GB free passes the 1 GB test, but 10*100/500 is 2
            // percent, so it reports "Has free space less than 3%".
            var driveInfosWithDirectorySplits = driveNames.Select(driveName =>
            {
                var drive = new DriveInfo(driveName);

                return new
                {
                    Name = driveName,
                    TotalSize = drive.TotalSize,
                    FreeSpace = drive.AvailableFreeSpace,
                    FreeSpaceInPercent = (double)drive.AvailableFreeSpace * 100 / drive.TotalSize,
                    Condition = drive.AvailableFreeSpace < freeSpaceThresholdInGb * 1024L * 1024 * 1024
                        ? $"Has free space less than {freeSpaceThresholdInGb} GB"
                        : (double)drive.AvailableFreeSpace * 100 / drive.TotalSize < freeSpaceThresholdInPercent
                            ? $"Has free space less than {freeSpaceThresholdInPercent}%"
                            : "Ok",

                    DirectoryPaths = subjectDirectories.Where(directory => directory.Drive.Name == driveName)
                        .OrderBy(directory => directory.Type).Select(directory => new { TypeName = directory.TypeName + (directory.Type == 'T' ? " '" + directory.Name + "'" : string.Empty), directory.Path }).ToList()
                };
            }).ToList();

            // Starts empty and is filled below, either with an address found by DNS or with the
            // fallback.
            var ipHostName = string.Empty;

            try
            {
                // Takes the first IPv4 address of the local host. If there is none, FirstOrDefault
                // returns null and ToString throws, which lands in the catch just as a DNS failure
                // would.
                var hostEntry = Dns.GetHostEntry(Dns.GetHostName());
                var ipAddressList = hostEntry.AddressList;
                ipHostName = ipAddressList.FirstOrDefault(x => x.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork).ToString();
            }
            catch
            {
                // A fixed address sent in place of a real one whenever the lookup fails.
                ipHostName = "203.0.113.10";
            }

            // Sums monitored and total file counts over the root folders returned for
            // AssetOriginFilter.Any. That query is separate from the active-monitored-root query
            // above, so the totals can cover a different set of folders.
            var fileCount = (long)0;
            var totalFileCount = (long)0;

            foreach (var folder in (await _folderBackupService.GetRootFoldersAsync(CreateServiceRequest(this, _folderBackupService.Context.MessageFactory.CreateRootFoldersQuery(AssetOriginFilter.Any)))).Data)
            {
                fileCount += folder.MonitoredFileCount;
                totalFileCount += folder.TotalFileCount;
            }

            // Read together as a tuple so both are taken at the same point in the method.
            var (computerName, domainName) = (Environment.MachineName, IPGlobalProperties.GetIPGlobalProperties().DomainName);

            string? operatingSystemName = null;
            var windows11BuildNumber = 22000L;

            // On Windows, the OS name is the registry ProductName followed by "/" and the OS
            // architecture.
            if (currentPlatform == Platform.Windows)
            {
                try
                {
                    operatingSystemName =
                        $"{Microsoft.Win32.Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion", "ProductName", null)}/{System.Runtime.InteropServices.RuntimeInformation.OSArchitecture}";

                    try
                    {
                        // Compares the registry CurrentBuild with windows11BuildNumber (22000).
                        // For example, "Windows 10 Pro/X64" on build 22631 becomes "Windows 11
                        // Pro/X64". Replace changes every "10" in the string.
                        if (Convert.ToInt64(Microsoft.Win32.Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion", "CurrentBuild", null).ToString()) >= windows11BuildNumber)
                        {
                            operatingSystemName = operatingSystemName.Replace("10", "11");
                        }
                    }
                    catch (Exception)
                    {
                        // Reading Windows build is failed continue by using slightly lower version than the host's.
                    }
                }
                catch
                {
                    // Reached when the registry read fails; the architecture is still reported.
                    operatingSystemName = $"Not Available/{System.Runtime.InteropServices.RuntimeInformation.OSArchitecture}";
                }
            }
            else
            {
                // On other platforms, the runtime OS description is used with the architecture.
                operatingSystemName = $"{System.Runtime.InteropServices.RuntimeInformation.OSDescription}/{System.Runtime.InteropServices.RuntimeInformation.OSArchitecture}";
            }

            var timeZoneInfo = TimeZoneInfo.Local;
            
            // Each string is cut to a fixed length (100, 100, 100, 20 and 10 characters), so a
            // 120-character computer name keeps its first 100 characters. The two lists are passed
            // as IList of anonymous objects.
            var heartBeat = new HeartBeatInfo
            {
                ComputerName = computerName.Length <= 100 ? computerName : computerName.Remove(100),
                DomainName = domainName.Length <= 100 ? domainName : domainName.Remove(100),
                OS = operatingSystemName.Length <= 100 ? operatingSystemName : operatingSystemName.Remove(100),
                LocalIpAddress = ipHostName.Length <= 20 ? ipHostName : ipHostName.Remove(20),

                InstallationVersion = applicationVersion.Length <= 10 ? applicationVersion : applicationVersion.Remove(10),

                MonitoredFileCount = fileCount,
                ScannedFileCount = totalFileCount,
                MonitoredFolders = (IList)monitorFolderData,

                HasLowFreeSpaceDrives = driveInfosWithDirectorySplits.Any(drive => drive.Condition != "Ok"),
                DriveDetails = (IList)driveInfosWithDirectorySplits,

                TimeZone = new
                {
                    Offset = Convert.ToInt32(timeZoneInfo.BaseUtcOffset.TotalHours),
                    StandName = timeZoneInfo.StandardName,
                    DisplayName = timeZoneInfo.DisplayName
                }
            };

            return heartBeat;
        }

        /// <summary>
        /// Copies the arguments into a new message and checks none of them.
        /// </summary>
        public ConfigurationUpdateRequestMessage CreateConfigurationUpdateRequestMessage(IConfigurationObject configuration,
            ConfigurationSource configurationSource, bool freezeApplicationDuringUpdate,
            bool updateGlobalConfigurationSource)
        {
            return new
                ConfigurationUpdateRequestMessage
                {
                    NewConfiguration = configuration,
                    ConfigurationSource = configurationSource,
                    FreezeApplicationDuringUpdate = freezeApplicationDuringUpdate,
                    UpdateGlobalConfigurationSource = updateGlobalConfigurationSource
                };
        }

        /// <summary>
        /// Copies the arguments into a new request; bypassLicenseCheck goes into the
        /// ByPassLicenseCheck property.
        /// </summary>
        public ApplicationStatusChangeRequest CreateApplicationStatusChangeRequestMessage(object requester,
            ApplicationStatus newStatus, ApplicationStatusMode newStatusMode, string newStatusDescription,
            bool publishStatusChangeEvent, bool bypassLicenseCheck)
        {
            return new ApplicationStatusChangeRequest
            {
                Requester = requester,
                NewStatus = newStatus,
                NewStatusMode = newStatusMode,
                NewStatusDescription = newStatusDescription,
                ByPassLicenseCheck = bypassLicenseCheck,
                PublishStatusChangeEvent = publishStatusChangeEvent
            };
        }
    }
}
