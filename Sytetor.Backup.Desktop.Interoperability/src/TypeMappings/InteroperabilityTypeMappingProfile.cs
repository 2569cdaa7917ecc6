/*
 * An AutoMapper profile that registers every conversion the interoperability layer uses. It turns
 * database backup tasks, items and history rows into summary, info and status shapes, and expands
 * file transfer requests into per-file items. It also converts archive, e-mail backup, folder,
 * sharing, settings, feature list and log types to and from their API contract shapes. All maps
 * are registered once in the constructor, and each map's lambdas run later, on every Map call.
 * Some maps build on others: the paged history map uses the single history map for each element,
 * and the transfer request map sends its pairs through the pair-to-item map via context.Mapper.
 * Many members come from lookup values stored as strings and passed through int.Parse or
 * Enum.Parse, so malformed or missing values raise exceptions at mapping time rather than at
 * registration.
 */
using AutoMapper;
using System;
using System.Linq;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Model;
using FileInfo = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;
using CloudOperations = Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.CloudOperations;
using Common = Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract;
using Sytetor.Backup.Desktop.Interoperability.Domains.Share.Models;
using System.Collections.Generic;
using ApiContractFolder = Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Folder;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;
using System.Text.Json;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Share;
using Serilog.Events;
using ApiContractLog = Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Logging;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Pagination;
using DomainEntity = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Filter;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Installation;

namespace Sytetor.Backup.Desktop.Interoperability.TypeMappings
{
    /// <summary>
    /// Derives from AutoMapper's Profile. The maps created in its constructor become part of
    /// whatever mapper configuration adds this profile, and a member without an explicit ForMember
    /// falls back to AutoMapper's matching by name.
    /// </summary>
    public class InteroperabilityTypeMappingProfile : Profile
    {
        /// <summary>
        /// This name identifies the profile in AutoMapper configuration and diagnostics; it covers
        /// all the maps below, not only domain-to-view conversions.
        /// </summary>
        public override string ProfileName => "DomainToViewModelMappings";

        /// <summary>
        /// AutoMapper takes a profile's maps from what its constructor registers, so every
        /// CreateMap call has to happen during construction, not later.
        /// </summary>
        public InteroperabilityTypeMappingProfile()
        {
            // Registration only: no source object is read here. A mistake in a lambda, such as a
            // bad parse, surfaces only when that map is used.
            ConfigureMappings();
        }

        /// <summary>
        /// Each CreateMap below pairs one source type with one destination type. ReverseMap adds
        /// the opposite direction using the same member pairings where AutoMapper can invert them.
        /// </summary>
        private void ConfigureMappings()
        {
            // Flattens a task with its schedule and parameters into one list row; Task,
            // TaskSchedule, ServerType and StatusType must be loaded, or the mapping reads null
            // navigations.
            CreateMap<DatabaseBackupTask, DatabaseBackupTaskSummaryInfo>()
                .ForMember(destination => destination.Id, options => options.MapFrom(source => source.Id))
                .ForMember(destination => destination.TaskName, options => options.MapFrom(source => source.Task.Name))
                .ForMember(destination => destination.DatabaseType, options => options.MapFrom(source => source.ServerType.EnumerationKey))
                .ForMember(destination => destination.ItemsCount, options => options.MapFrom(source => source.CompletedAndTotal))
                .ForMember(destination => destination.TaskStatus, options => options.MapFrom(source => (DatabaseBackupStatus)int.Parse(source.StatusType.Value)))
                .ForMember(destination => destination.LastExecutionTime, options => options.MapFrom(source => source.Task.TaskSchedule.LastExecutionTime))
                .ForMember(destination => destination.LastExecutionDuration, options => options.MapFrom(source => source.LastExecutionDuration))
                .ForMember(destination => destination.NextExecutionTime, options => options.MapFrom(source => source.Task.TaskSchedule.NextExecutionTime))
                .ForMember(destination => destination.TaskScheduleType, options => options.MapFrom((source, destination) =>
                {
                    // The schedule type is stored as a named string parameter on the task. When
                    // the parameter is absent this summary reports Daily, whereas the full task
                    // info below reports Manual for a task with no parameters.
                    var parameterValue = source.Task.TaskParameters.FirstOrDefault(parameter => parameter.Name == nameof(Domains.TaskScheduling.Models.TaskScheduleType))?.Value;

                    // Example: a parameter value of "Weekly" yields TaskScheduleType.Weekly.
                    // Enum.Parse is case-sensitive, also accepts a numeric string such as "2"
                    // without checking it against the defined members, and throws
                    // ArgumentException for an unknown name.
                    return parameterValue == null ? Domains.TaskScheduling.Models.TaskScheduleType.Daily : Enum.Parse<Domains.TaskScheduling.Models.TaskScheduleType>(parameterValue);
                }));


            // Matches the summary map above except in two places. LastExecutionDuration is always
            // TimeSpan.MinValue instead of the task's stored duration. A task with no
            // TaskScheduleType parameter passes null to Enum.Parse, which throws
            // ArgumentNullException instead of falling back to Daily.
            CreateMap<DatabaseBackupTask, Domains.DatabaseBackup.Models.USN.UsnDbBackupTaskSummary>()
                .ForMember(destination => destination.Id, options => options.MapFrom(source => source.Id))
                .ForMember(destination => destination.TaskName, options => options.MapFrom(source => source.Task.Name))
                .ForMember(destination => destination.DatabaseType, options => options.MapFrom(source => source.ServerType.EnumerationKey))
                .ForMember(destination => destination.ItemsCount, options => options.MapFrom(source => source.CompletedAndTotal))
                .ForMember(destination => destination.TaskStatus, options => options.MapFrom(source => (DatabaseBackupStatus)int.Parse(source.StatusType.Value)))
                .ForMember(destination => destination.LastExecutionTime, options => options.MapFrom(source => source.Task.TaskSchedule.LastExecutionTime))
                .ForMember(destination => destination.LastExecutionDuration, options => options.MapFrom(source => TimeSpan.MinValue))
                .ForMember(destination => destination.NextExecutionTime, options => options.MapFrom(source => source.Task.TaskSchedule.NextExecutionTime))
                .ForMember(destination => destination.TaskScheduleType, options => options.MapFrom((source, destination) => Enum.Parse<Domains.TaskScheduling.Models.TaskScheduleType>(source.Task.TaskParameters.FirstOrDefault(parameter => parameter.Name == nameof(Domains.TaskScheduling.Models.TaskScheduleType))?.Value)));

            // The whole result is built in ConstructUsing. ServerType is ignored because the
            // source also has a member named ServerType, a lookup whose Value holds the number.
            // Without the Ignore, AutoMapper's pass over destination members could try to map that
            // lookup onto the enum already set in the constructor.
            CreateMap<DatabaseBackupTask, DatabaseBackupTaskInfo>()
                .ForMember(destination => destination.ServerType, options => options.Ignore())
                .ConstructUsing((source, context) =>
                {
                    // Each lookup below scans this collection with FirstOrDefault by Name. If two
                    // parameters share a name, the first one wins, and a missing name yields null.
                    var parameters = source.Task.TaskParameters;

                    // Manual is the value kept only when the task has no parameters at all.
                    var scheduleType = Domains.TaskScheduling.Models.TaskScheduleType.Manual;

                    // With no parameters at all the schedule stays Manual and every schedule field
                    // below keeps its constructor default. With some parameters but no
                    // TaskScheduleType entry, Enum.Parse receives null and throws.
                    if (parameters.Any())
                    {
                        // Uses the same parse rules as the summary map. An unknown name throws
                        // ArgumentException and a missing entry throws ArgumentNullException, so
                        // any task that has parameters must include TaskScheduleType.
                        scheduleType = Enum.Parse<Domains.TaskScheduling.Models.TaskScheduleType>(parameters.FirstOrDefault(parameter => parameter.Name == nameof(Domains.TaskScheduling.Models.TaskScheduleType))?.Value);
                    }

                    // ServerType is the lookup's numeric string cast to the enum. For example, "1"
                    // becomes (DatabaseServerType)1, and the cast does not check whether that
                    // number is a defined member. A non-numeric Value throws FormatException. Task
                    // and TaskSchedule must be loaded because Name, Description and CronString are
                    // read from them. UserName and Password are copied unchanged.
                    var destination = new DatabaseBackupTaskInfo()
                    {
                        Id = source.Id,
                        TaskName = source.Task.Name,
                        TaskDescription = source.Task.Description,
                        ServerType = (DatabaseServerType)int.Parse(source.ServerType.Value),
                        ServerAddress = source.ServerAddress,

                        UserName = source.UserName,
                        Password = source.Password,

                        DatabaseFilePath = source.DatabaseFilePath,
                        BackupNewDatabases = source.BackupNewDbs,
                        BackupTempDirectory = source.BackupTempDirectory,

                        ScheduleType = scheduleType,
                        CronString = source.Task.TaskSchedule.CronString,
                    };

                    // Uses the same condition as the schedule parse above. When it is false,
                    // StartTime, Days, Months, Period and every time-type field keep whatever
                    // value DatabaseBackupTaskInfo gives them on construction.
                    if (parameters.Any())
                    {
                        // An absent or unparsable StartTime becomes null rather than throwing.
                        destination.StartTime = DateTime.TryParse(parameters.FirstOrDefault(parameter => parameter.Name == nameof(ScheduleData.StartTime))?.Value, out DateTime startTime) ? startTime : null;
                        // Days is read only for Daily schedules and Months only for Weekly ones;
                        // other schedule types get an empty string, while a missing parameter on
                        // the matching type leaves null.
                        destination.Days = scheduleType == Domains.TaskScheduling.Models.TaskScheduleType.Daily ? parameters.FirstOrDefault(parameter => parameter.Name == nameof(ScheduleData.Days))?.Value : string.Empty;
                        destination.Months = scheduleType == Domains.TaskScheduling.Models.TaskScheduleType.Weekly ? parameters.FirstOrDefault(parameter => parameter.Name == nameof(ScheduleData.Months))?.Value : string.Empty;
                        // A missing Period parameter parses as "0", so a Periodic task with no
                        // period yields 0; a present but non-numeric value throws FormatException.
                        destination.Period = scheduleType == Domains.TaskScheduling.Models.TaskScheduleType.Periodic ? int.Parse(parameters.FirstOrDefault(parameter => parameter.Name == nameof(ScheduleData.Period))?.Value ?? "0") : 0;

                        // PeriodicTimeType is parsed only for Periodic schedules and otherwise
                        // falls back to the enum default; for a Periodic task a missing parameter
                        // passes null to Enum.Parse, which throws, so a Periodic task must always
                        // carry this parameter.
                        destination.PeriodicTimeType = scheduleType == Domains.TaskScheduling.Models.TaskScheduleType.Periodic ? Enum.Parse<Domains.TaskScheduling.Models.TaskPeriodicTimeType>(parameters.FirstOrDefault(parameter => parameter.Name == nameof(Domains.TaskScheduling.Models.TaskPeriodicTimeType))?.Value) : default;
                        // DailyTimeType is read only for Daily schedules and otherwise takes the
                        // enum default. A Daily task without this parameter passes null to
                        // Enum.Parse, which throws.
                        destination.DailyTimeType = scheduleType == Domains.TaskScheduling.Models.TaskScheduleType.Daily ? Enum.Parse<Domains.TaskScheduling.Models.TaskDailyTimeType>(parameters.FirstOrDefault(parameter => parameter.Name == nameof(Domains.TaskScheduling.Models.TaskDailyTimeType))?.Value) : default;
                        // WeeklyTimeType and WeeklyTimeDay fall back to First and Monday, not
                        // to the enum default, when the schedule is not Weekly; a Weekly task
                        // without these parameters throws on Enum.Parse of null.
                        destination.WeeklyTimeType = scheduleType == Domains.TaskScheduling.Models.TaskScheduleType.Weekly ? Enum.Parse<Domains.TaskScheduling.Models.TaskWeeklyTimeType>(parameters.FirstOrDefault(parameter => parameter.Name == nameof(Domains.TaskScheduling.Models.TaskWeeklyTimeType))?.Value) : Domains.TaskScheduling.Models.TaskWeeklyTimeType.First;
                        destination.WeeklyTimeDay = scheduleType == Domains.TaskScheduling.Models.TaskScheduleType.Weekly ? Enum.Parse<Domains.TaskScheduling.Models.TaskWeeklyTimeDay>(parameters.FirstOrDefault(parameter => parameter.Name == nameof(Domains.TaskScheduling.Models.TaskWeeklyTimeDay))?.Value) : Domains.TaskScheduling.Models.TaskWeeklyTimeDay.Monday;
                    }

                    return destination;
                });


            // The exposed Id is the cloud identifier, not the local row key used by the status map
            // below.
            CreateMap<DatabaseBackupItem, DatabaseBackupItemInfo>()
                .ForMember(destination => destination.Id, options => options.MapFrom(source => source.CloudId))
                .ForMember(destination => destination.ServerAddress, options => options.MapFrom(source => source.DatabaseBackupTask.ServerAddress))
                .ForMember(destination => destination.DatabaseType, options => options.MapFrom(source => (DatabaseServerType)int.Parse(source.DatabaseBackupTask.ServerType.Value)))
                .ForMember(destination => destination.DatabaseName, options => options.MapFrom(source => source.DbName))
                .ForMember(destination => destination.DatabaseSize, options => options.MapFrom((source, destination) => source.BackupFile?.Length ?? 0L))
                .ForMember(destination => destination.DatabaseBackupTask, options => options.MapFrom(source => source.DatabaseBackupTask))
                .ForMember(destination => destination.DatabaseBackupTaskId, options => options.MapFrom(source => source.DatabaseBackupTaskId))
                .ForMember(destination => destination.CloudFile, options => options.MapFrom(source => source.BackupFile))
                .ForMember(destination => destination.IsBackupEnabled, options => options.MapFrom(source => source.IsBackupEnabled))
                .ForMember(destination => destination.LastBackupStatus, options => options.MapFrom(source => (DatabaseBackupStatus)int.Parse(source.StatusType.Value)))
                .ForMember(destination => destination.StatusDate, options => options.MapFrom(source => source.StatusDate));

            // Unlike the item info map above, Id here is the local row key and the size is
            // BackupFile.Length with no fallback. The task name and last run time come through
            // DatabaseBackupTask, Task and TaskSchedule, so those navigations must be loaded to
            // get real values.
            CreateMap<DatabaseBackupItem, DatabaseBackupItemStatusInfo>()
                .ForMember(destination => destination.Id, options => options.MapFrom(source => source.Id))
                .ForMember(destination => destination.DatabaseName, options => options.MapFrom(source => source.DbName))
                .ForMember(destination => destination.TaskName, options => options.MapFrom(source => source.DatabaseBackupTask.Task.Name))
                .ForMember(destination => destination.TaskLastExecutionTime, options => options.MapFrom(source => source.DatabaseBackupTask.Task.TaskSchedule.LastExecutionTime))
                .ForMember(destination => destination.DatabaseBackupTaskId, options => options.MapFrom(source => source.DatabaseBackupTaskId))
                .ForMember(destination => destination.Status, options => options.MapFrom(source => (DatabaseBackupStatus)int.Parse(source.StatusType.Value)))
                .ForMember(destination => destination.StatusDateTime, options => options.MapFrom(source => source.StatusDate))
                .ForMember(destination => destination.BackupFileId, options => options.MapFrom(source => source.BackupFile.Id))
                .ForMember(destination => destination.TotalBackupFileSize, options => options.MapFrom(source => source.BackupFile.Length));



            // A history row maps to the same status shape as a live item: Id is the item's key,
            // the time is when that run started, and the size is the run's own length.
            CreateMap<DbBackupHistory, DatabaseBackupItemStatusInfo>()
                .ForMember(destination => destination.Id, options => options.MapFrom(source => source.DatabaseBackupItem.Id))
                .ForMember(destination => destination.DatabaseName, options => options.MapFrom(source => source.DatabaseBackupItem.DbName))
                .ForMember(destination => destination.TaskName, options => options.MapFrom(source => source.DatabaseBackupItem.DatabaseBackupTask.Task.Name))
                .ForMember(destination => destination.Status, options => options.MapFrom(source => (DatabaseBackupStatus)int.Parse(source.StatusType.Value)))
                .ForMember(destination => destination.StatusDateTime, options => options.MapFrom(source => source.StartTime))
                .ForMember(destination => destination.BackupFileId, options => options.MapFrom(source => source.DatabaseBackupItem.BackupFile.Id))
                .ForMember(destination => destination.TotalBackupFileSize, options => options.MapFrom(source => source.Length))
                .ForMember(destination => destination.Duration, options => options.MapFrom(source => TimeSpan.FromSeconds(source.Duration)));

            // Pages history rows into status rows by reusing the element map above for each
            // object.
            CreateMap<PaginationResponse<DbBackupHistory>, PaginationResponse<DatabaseBackupItemStatusInfo>>()
                .ForMember(destination => destination.Objects, options => options.MapFrom(source => source.Objects))
                .ForMember(destination => destination.PaginationInfo, options => options.MapFrom(source => source.PaginationInfo));

            // Copies only members whose names match. Any member of the update request with no
            // counterpart in the create request stays at its default.
            CreateMap<DatabaseBackupTaskCreateRequestData, DatabaseBackupTaskUpdateRequestData>();
            // Extracts the schedule fields from a create request by matching names, so code that
            // works on ScheduleData can accept either request shape.
            CreateMap<DatabaseBackupTaskCreateRequestData, ScheduleData>();
            // Does the same as the previous line for update requests. Schedule members must keep
            // the same names in both request types and in ScheduleData for this to fill them.
            CreateMap<DatabaseBackupTaskUpdateRequestData, ScheduleData>();

            // Does the same for USN create requests. Only members whose names match ScheduleData
            // are copied.
            CreateMap<Domains.DatabaseBackup.Models.USN.UsnDbBackupTaskRequestData, ScheduleData>();
            // Does the same for USN update requests. Note the type name's different capitalisation
            // from the create request's type name.
            CreateMap<Domains.DatabaseBackup.Models.USN.USNDbBackupTaskUpdateRequestData, ScheduleData>();

            // Expands one transfer request into one item per file/version pair, then links each
            // item back to its request and copies the request's transfer type, which the per-pair
            // map cannot see.
            CreateMap<CloudOperations.FileTransferRequest<CloudOperations.FileIdVersionPair>, IEnumerable<CloudOperations.FileTransferItem>>()
                .ConstructUsing((source, context) =>
                {
                    // context.Mapper runs the registered FileIdVersionPair map on each element, so
                    // every item gets its own new Guid. ToList gives one concrete list, so the
                    // changes made below land on the same objects that are returned.
                    var items = context.Mapper.Map<IEnumerable<CloudOperations.FileTransferItem>>(source.Items).ToList();

                    // Runs once per item. An empty Items collection leaves the list empty and
                    // skips this loop.
                    items.ForEach(fileTransferItem =>
                    {
                        // Every item produced from one call holds a reference to the same request
                        // instance.
                        fileTransferItem.Request = source;
                        // The pair-to-item map only sees the pair, so the transfer type has to be
                        // copied from the request here. Without this step, every item would keep
                        // its default TransferType.
                        fileTransferItem.TransferType = source.TransferType;
                    });

                    // The List is returned as the IEnumerable destination, with one item per input
                    // pair, in input order.
                    return items;
                });

            // Each item gets a fresh Guid and starts as NotTransferring with zero lengths and no
            // timestamps; the file entity is left unset so it is loaded separately.
            CreateMap<CloudOperations.FileIdVersionPair, CloudOperations.FileTransferItem>()
                .ForMember(destination => destination.Id, options => options.MapFrom(source => Guid.NewGuid()))
                .ForMember(destination => destination.Description, options => options.MapFrom(source => string.Empty))
                .ForMember(destination => destination.FileId, options => options.MapFrom(source => source.FileId))
                .ForMember(destination => destination.File, options => options.MapFrom(source => default(FileInfo)))
                .ForMember(destination => destination.VersionNumber, options => options.MapFrom(source => source.VersionNumber))
                .ForMember(destination => destination.StartedAt, options => options.MapFrom(source => default(DateTime?)))
                .ForMember(destination => destination.FinishedAt, options => options.MapFrom(source => default(DateTime?)))
                .ForMember(destination => destination.TotalLength, options => options.MapFrom(source => 0))
                .ForMember(destination => destination.CompletedLength, options => options.MapFrom(source => 0))
                .ForMember(destination => destination.Location, options => options.MapFrom(source => string.Empty))
                .ForMember(destination => destination.Status, options => options.MapFrom(source => CloudOperations.FileTransferStatus.NotTransferring))
                .ForMember(destination => destination.Message, options => options.MapFrom(source => string.Empty));

            // Registers a member-by-name map from the stored reinstall task to the API response.
            CreateMap<Domains.DataAccess.Model.ReinstallTask, ReinstallTaskResponse>();

            // Creates two-way maps between archive item info and folder info, with every member
            // matched by name.
            CreateMap<ArchiveItemInfo, ApiContractFolder.FolderInfo>()
                .ReverseMap();

            // FileInfo is the alias for the DataAccess File entity, so this map and its reverse
            // connect archive items with local file rows by member name.
            CreateMap<ArchiveItemInfo, FileInfo>()
                .ReverseMap();

            // Creates a two-way map with the common FileSystemEntry entity, again matching only by
            // name.
            CreateMap<ArchiveItemInfo, Domains.DataAccess.Model.FileSystemEntry>()
                .ReverseMap();

            // The archive client's requests: the entry's CloudId holds its archive, ParentId its cloud folder.
            CreateMap<Domains.DataAccess.Model.Folder, ArchiveFolderRequestInfo>()
                .ForMember(destination => destination.ArchiveId, options => options.MapFrom(source => source.CloudId ?? 0));

            // A null CloudId or ParentId is sent as 0. For example, a file with ParentId null and
            // CloudId 12 yields FolderId 0 and ArchiveId 12. RealLength takes the entity's Length.
            CreateMap<Domains.DataAccess.Model.File, ArchiveFileRequestInfo>()
                .ForMember(destination => destination.ArchiveId, options => options.MapFrom(source => source.CloudId ?? 0))
                .ForMember(destination => destination.FolderId, options => options.MapFrom(source => source.ParentId ?? 0))
                .ForMember(destination => destination.RealLength, options => options.MapFrom(source => source.Length));

            // Copies the archive item's Id into CloudId, so the local file keeps the archive-side
            // identifier. Other members match by name.
            CreateMap<ArchiveItemInfo, Domains.DataAccess.Model.File>()
                .ForMember(destination => destination.CloudId, options => options.MapFrom(source => source.Id));

            // The e-mail backup client's requests for a PST file and its versions (a version names its file's cloud id).
            CreateMap<Domains.DataAccess.Model.File, Domains.Communication.Model.ApiContract.EmailBackup.EmailBackupFileRequestInfo>()
                .ForMember(destination => destination.RealLength, options => options.MapFrom(source => source.Length));

            // The cloud id of the version's file is preferred and the local FileId is used only
            // when it is null. For example, FileCloudId null with FileId 7 gives 7, while
            // FileCloudId 40 gives 40.
            CreateMap<Domains.FileSystem.Model.FileVersion, Domains.Communication.Model.ApiContract.EmailBackup.EmailBackupFileVersionInfo>()
                .ForMember(destination => destination.FileId, options => options.MapFrom(source => source.FileCloudId ?? source.FileId))
                .ForMember(destination => destination.Path, options => options.MapFrom(source => source.VersionPath));

            // Path and VersionPath have different names, so they are paired explicitly. Because
            // the pairing is a plain member access, ReverseMap can apply it in the other direction
            // as well.
            CreateMap<Domains.FileSystem.Model.FileVersionRequest, Domains.FileSystem.Model.FileVersion>()
                .ForMember(destination => destination.VersionPath, options => options.MapFrom(source => source.Path))
                .ReverseMap();

            // Creates a two-way map between the folder entity and the folder API contract,
            // matching by name.
            CreateMap<Domains.DataAccess.Model.Folder, ApiContractFolder.FolderInfo>()
                .ReverseMap();

            // Creates two-way maps between entries and items, matching by name.
            CreateMap<Domains.DataAccess.Model.FileSystemEntry, FileSystemItemInfo>()
                .ReverseMap();

            // Converts a file category lookup to and from its info shape, matching by name.
            CreateMap<Domains.DataAccess.Model.Lookup, FileCategoryInfo>()
                .ReverseMap();

            // Maps an extension filter to and from its list of extensions in both directions,
            // relying on the registered filter and list types.
            CreateMap<IExtensionFilter, IEnumerable<FileExtensionInfo>>()
                .ReverseMap();

            // Maps between the configuration interface and the API contract's feature list in both
            // directions, matching by name.
            CreateMap<Domains.Configuration.Model.IFeatureList, Domains.Communication.Model.ApiContract.Installation.FeatureList>()
                .ReverseMap();

            // The cloud's feature list as the configuration keeps it: one feature per agent feature and one
            // installation feature per operating system.
            CreateMap<Domains.Communication.Model.ApiContract.Installation.FeatureList, Domains.Configuration.Model.FeatureList>()
                .ForMember(destination => destination.AgentFeatures, options => options.MapFrom((source, destination) =>
                    new[] { ("Folder", source.AgentFeatures?.Folder), ("Email", source.AgentFeatures?.Email), ("Sql", source.AgentFeatures?.Sql), ("Archive", source.AgentFeatures?.Archive) }
                        .Where(feature => feature.Item2 != null)
                        .Select(feature => new ServiceFeature { Name = feature.Item1, Enabled = feature.Item2!.Enabled, Quota = feature.Item2.Quota, Used = feature.Item2.Used }).ToList()))
                .ForMember(destination => destination.InstallationFeatures, options => options.MapFrom((source, destination) =>
                    new[] { (Common.Platform.Windows, source.InstallationFeatures?.Windows), (Common.Platform.Linux, source.InstallationFeatures?.Linux), (Common.Platform.MacOs, source.InstallationFeatures?.MacOs) }
                        .Where(feature => feature.Item2 != null)
                        .Select(feature => new Domains.Installation.Model.InstallationFeature
                        {
                            Platform = feature.Item1, NumberOfAllowedInstallations = feature.Item2!.Max,
                            Installations = feature.Item2.Installations?.Select(installation => new DomainEntity.Installation { CloudId = installation.Id, Platform = feature.Item1 }).ToList() ?? [],
                        }).ToList()));

            // ExpireDate and ExpiredAt are paired explicitly, and ReverseMap carries that pairing
            // into the other direction.
            CreateMap<SharingRequest, ShareRequestInfo>()
                .ForMember(destination => destination.ExpiredAt, options => options.MapFrom(source => source.ExpireDate))
                .ReverseMap();

            // Registers a one-way map from the relation request to its info shape, matching by
            // name.
            CreateMap<ShareRelationRequest, ShareRelationRequestInfo>();

            // SharedBy is the name of the first relation; FirstOrDefault on an empty list returns
            // null and reading Info then fails, so a share needs at least one relation. Path needs
            // Item and its FileInfo loaded.
            CreateMap<ShareInfo, Sharing>()
                .ForMember(destination => destination.Id, options => options.MapFrom(source => source.Id))
                .ForMember(destination => destination.Path, options => options.MapFrom(source => source.Item.FileInfo.Path))
                .ForMember(destination => destination.ShareTime, options => options.MapFrom(source => source.CreatedAt))
                .ForMember(destination => destination.ExpireTime, options => options.MapFrom(source => source.ExpiredAt))
                .ForMember(destination => destination.ShareType, options => options.MapFrom(source => source.Type))
                .ForMember(destination => destination.SharedBy, options => options.MapFrom(source => source.Relations.ToList().FirstOrDefault().Info.Name));

            // Maps the settings interface to the concrete settings type and back, matching by
            // name.
            CreateMap<ISystemSettings, Domains.Configuration.Model.SystemSettings>()
                .ReverseMap();

            // The timestamp is converted to UTC and formatted with the pattern "yyyy-MM-dd
            // HH:mm:ssZ", where Z is not a format specifier and appears literally. Level and
            // RenderedMessage fill the log level and message. The remaining fields are copied out
            // of Properties, which must be present on the item.
            CreateMap<ApiContractLog.LogItem, ApiContractLog.LogItemInfo>()
                .ForMember(destination => destination.TimeStamp, options => options.MapFrom(source => source.Timestamp.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ssZ")))
                .ForMember(destination => destination.LogLevel, options => options.MapFrom(source => source.Level))
                .ForMember(destination => destination.Message, options => options.MapFrom(source => source.RenderedMessage))
                .ForMember(destination => destination.ExceptionDetails, options => options.MapFrom(source => source.Exception))
                .ForMember(destination => destination.Details, options => options.MapFrom((source, destination) => source.Properties.Details))
                .ForMember(destination => destination.LogSourceName, options => options.MapFrom((source, destination) => source.Properties.LogSourceName))
                .ForMember(destination => destination.SourceVersion, options => options.MapFrom((source, destination) => source.Properties.SourceVersion))
                .ForMember(destination => destination.LogUnitName, options => options.MapFrom((source, destination) => source.Properties.LogUnitName))
                .ForMember(destination => destination.CorrelationId, options => options.MapFrom((source, destination) => source.Properties.CorrelationId));
        }
    }
}
