/*
 * Checks the agent's AutoMapper configuration directly, without going through the routes. Each
 * test builds its own StartupContainer, resolves IMapper from it, maps sample DTOs or domain
 * objects, and compares the mapped fields as tuples. Both directions are covered: DTO to service
 * request, and domain info or policy back to the DTOs the controllers answer with. Each container
 * is disposed by its using at the end of its test. The class joins the "agent" collection, whose
 * definition disables parallel runs.
 */
using AutoMapper;
using Sytetor.Backup.Desktop.APIService.Models.Application;
using Sytetor.Backup.Desktop.APIService.Models.Common;
using Sytetor.Backup.Desktop.APIService.Models.DatabaseBackup.Response;
using Sytetor.Backup.Desktop.APIService.Models.DatabaseBackup.TwoWay;
using Sytetor.Backup.Desktop.APIService.Models.USNDatabaseBackup;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.File;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Status;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.CloudOperations;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.TaskScheduling.Models;
using Sytetor.Backup.Desktop.Tests.Share;
using Xunit;

namespace Sytetor.Backup.Desktop.Tests.APIService;

/// <summary>
/// The controllers translate their DTOs through the agent's mapper. Where the route can't carry
/// them here (a new database backup task is refused without a licence; saving the settings
/// registers the Windows shell extension first), the translation is checked on the mapper the
/// agent's container holds. The container becomes the program's static one while it lives, so
/// these run apart from the parallel tests too.
/// </summary>
[Collection("agent")]
public class ControllerMappingTests
{
    [Fact]
    public void TaskDtosCarryTheirServerConnectionAndScheduleIntoTheServiceRequests()
    {
        using var container = new StartupContainer();
        var mapper = container.Resolve<IMapper>();
        // One schedule is shared by both maps below. Its Days array [1, 3] is expected back as the
        // comma-joined string "1,3", Months [2] as "2", and Period 4 unchanged.
        var schedule = new TaskScheduleInfoDto { ScheduleType = (int)TaskScheduleType.Cron, ScheduleCronString = "0 0 2 * * ?", Days = [1, 3], Months = [2], Period = 4 };

        // A MySQL task whose nested connection fields are expected to be flattened onto the
        // request's own ServerType, ServerAddress, UserName and Password.
        var created = mapper.Map<DatabaseBackupTaskCreateRequestData>(new DatabaseBackupTaskDto
        {
            TaskName = "nightly",
            DatabaseConnectionInfo = new DatabaseConnectionInfoDto { DatabaseType = (int)DatabaseServerType.MySqlServer, ServerAddress = "127.0.0.1:3306", UserName = "u", Password = "p" },
            DatabasesToBackup = [new DatabaseBackupItemSummaryDto { DatabaseName = "sales" }],
            ScheduleInfo = schedule,
        });
        // The USN form names its server inside a list. The single entry's address, database names
        // and BackupNewDbs flag are expected on the request's top-level ServerAddress,
        // DatabaseList and BackupNewDatabases.
        var usn = mapper.Map<DatabaseBackupTaskCreateRequestData>(new UsnDbBackupTaskDto
        {
            TaskName = "usn",
            ServerType = (int)DatabaseServerType.MsSqlServerUSN,
            USNDbBackupServerList = [new USNDbBackupServerDto { ServerAddress = "sql01", DatabaseNameList = ["hr"], BackupNewDbs = true }],
            ScheduleInfo = schedule,
        });

        Assert.Equal((DatabaseServerType.MySqlServer, "127.0.0.1:3306", "u", "p"), (created.ServerType, created.ServerAddress, created.UserName, created.Password));
        Assert.Equal(["sales"], created.DatabaseList);
        // Five fields are compared at once, so a mismatch in any one of them fails the whole
        // tuple.
        Assert.Equal((TaskScheduleType.Cron, "0 0 2 * * ?", "1,3", "2", 4), (created.ScheduleType, created.CronString, created.Days, created.Months, created.Period));
        Assert.Equal((DatabaseServerType.MsSqlServerUSN, "sql01", true), (usn.ServerType, usn.ServerAddress, usn.BackupNewDatabases));
        Assert.Equal(["hr"], usn.DatabaseList);
        Assert.Equal((TaskScheduleType.Cron, "0 0 2 * * ?", "1,3"), (usn.ScheduleType, usn.CronString, usn.Days));
    }

    [Fact]
    public void TaskInfoAnswersWithItsDatabasesAndServerList()
    {
        using var container = new StartupContainer();
        var mapper = container.Resolve<IMapper>();
        // The reverse direction: one info object is mapped into both DTO forms. Its single
        // ServerAddress is expected to become a one-entry server list, and its flat DatabaseList
        // is expected as DatabaseNameList.
        var info = new DatabaseBackupTaskInfo
        {
            TaskName = "nightly", ServerType = DatabaseServerType.MsSqlServerUSN, ServerAddress = "sql01", BackupNewDatabases = true,
            DatabaseList = [new DatabaseBackupItemInfo { DatabaseName = "hr" }], Days = "1,3", ScheduleType = TaskScheduleType.Cron,
        };

        var task = mapper.Map<DatabaseBackupTaskDto>(info);
        var usn = mapper.Map<UsnDbBackupTaskDto>(info);

        Assert.Equal(["hr"], task.DatabasesToBackup.Select(database => database.DatabaseName));
        // Assert.Single fails unless exactly one server entry was built, and returns that entry
        // for the checks below.
        var server = Assert.Single(usn.USNDbBackupServerList);
        Assert.Equal(("sql01", true), (server.ServerAddress, server.BackupNewDbs));
        Assert.Equal(["hr"], server.DatabaseNameList);
        // Days "1,3" is expected to be split back into [1, 3], the inverse of the join checked in
        // the first test.
        Assert.Equal([1, 3], usn.ScheduleInfo.Days);
        // The info sets no flag for this, only ScheduleType Cron. Both DTOs are still expected to
        // report scheduling as enabled.
        Assert.True(task.TaskSchedulingEnabled);
        Assert.True(usn.TaskSchedulingEnabled);
    }

    [Fact]
    public void SettingsCarryTheirBandwidthsAndBackupModeBothWays()
    {
        using var container = new StartupContainer();
        var mapper = container.Resolve<IMapper>();
        // Only an upload limit is given. The download side is left unset and is expected to map to
        // a disabled DownloadBandwidth.
        var sent = new ClientPolicyDto
        {
            UploadSpeedLimit = 5, UploadSpeedLimitUnit = BandwidthUnit.Mbps, BackupMode = MonitoredFilesBackupMode.Periodic,
            BackupPeriod = TimeSpan.FromHours(2), BackupScheduleDays = [DayOfWeek.Monday], OverrideOrganizationSettings = true,
        };

        var policy = mapper.Map<ClientPolicy>(sent);
        // The way back is mapped from the IClientPolicy interface type, so it is the interface's
        // map that this round trip checks.
        var answered = mapper.Map<ClientPolicyDto>((IClientPolicy)policy);

        Assert.Equal((true, 5UL, BandwidthUnit.Mbps), (policy.UploadBandwidth.Enabled, policy.UploadBandwidth.Value, policy.UploadBandwidth.Unit));
        Assert.False(policy.DownloadBandwidth.Enabled);
        // The names differ between the two sides: BackupMode, BackupPeriod and
        // OverrideOrganizationSettings are expected on MonitoredFilesBackupMode,
        // MonitoredFilesBackupPeriod and OverrideOrganizationalBackupModeSettings.
        Assert.Equal((MonitoredFilesBackupMode.Periodic, TimeSpan.FromHours(2), true), (policy.MonitoredFilesBackupMode, policy.MonitoredFilesBackupPeriod, policy.OverrideOrganizationalBackupModeSettings));
        Assert.Equal((5UL, BandwidthUnit.Mbps, MonitoredFilesBackupMode.Periodic), (answered.UploadSpeedLimit, answered.UploadSpeedLimitUnit, answered.BackupMode));
        Assert.Equal([DayOfWeek.Monday], answered.BackupScheduleDays);
        Assert.True(answered.OverrideOrganizationSettings);
    }

    [Fact]
    public void FileVersionsAndMonitoredTransferItemsAnswerWithTheirFileFields()
    {
        using var container = new StartupContainer();
        var mapper = container.Resolve<IMapper>();
        // A completed transfer of a file whose cloud record holds exactly one version, with status
        // active.
        var item = new FileTransferItem
        {
            File = new Desktop.Interoperability.Domains.DataAccess.Model.File { Id = 7, Name = "mail.pst", Path = "/mail/mail.pst", Length = 42 },
            CloudFile = new Desktop.Interoperability.Domains.Communication.Model.ApiContract.File.FileInfo { Versions = [new FileVersionInfo { Id = 3, VersionNumber = 2, StatusId = (long)CloudStatus.active }] },
            Status = FileTransferStatus.TransferCompleted,
        };

        var monitored = mapper.Map<FileWithTransferStatusDto>(item);
        var version = mapper.Map<FileVersionDto>(new Desktop.Interoperability.Domains.FileSystem.Model.FileVersion { Id = 5, Name = "a.txt", VersionNumber = 3, Length = 9 });

        // Id 7, name, path and length 42 are expected to be copied up from the nested File.
        // ExistsInCloud is expected true with a CloudFile set.
        Assert.Equal((7L, "mail.pst", "/mail/mail.pst", 42L, true), (monitored.Id, monitored.Name, monitored.Path, monitored.Length, monitored.ExistsInCloud));
        // The single active cloud version is expected in ActiveCloudVersions; an empty or longer
        // list fails Assert.Single.
        Assert.Equal(CloudStatus.active, Assert.Single(monitored.ActiveCloudVersions).Status);
        Assert.Equal(FileTransferStatus.TransferCompleted, monitored.TransferStatus.Status);
        // A plain FileVersion is expected to map field for field: 5, "a.txt", 3, 9.
        Assert.Equal((5L, "a.txt", 3L, 9L), (version.Id, version.Name, version.VersionNumber, version.Length));
    }
}
