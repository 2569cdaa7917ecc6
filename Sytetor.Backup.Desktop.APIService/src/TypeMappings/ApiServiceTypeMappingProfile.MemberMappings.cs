/*
 * Supplies the per-member rules that an AutoMapper profile plugs into its maps: each method
 * registers a MapFrom lambda on a member configuration expression, except the schedule method,
 * which builds its target object directly. The rules cover three flows. Files and transfer items
 * map to a file-with-transfer-status DTO, a backup task DTO maps to create and update request
 * data, and stored backup task info maps back to a task DTO. Schedule days and months travel as
 * comma-joined strings toward requests and are split back into int arrays on the return path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AutoMapper;
using Sytetor.Backup.Desktop.APIService.Models.Common;
using Sytetor.Backup.Desktop.Interoperability;
using Sytetor.Backup.Desktop.APIService.Models.DatabaseBackup.Response;
using Sytetor.Backup.Desktop.APIService.Models.DatabaseBackup.TwoWay;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.CloudOperations;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using Sytetor.Backup.Desktop.Interoperability.Utility;
using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;

namespace Sytetor.Backup.Desktop.APIService.TypeMappings;

public partial class ApiServiceTypeMappingProfile : Profile
{
    /// <summary>
    /// AutoMapper eşleştirme profilinde kullanılan yardımcı metotlar.
    /// </summary>
    private sealed partial class MemberMappings
    {
        /// <summary>
        /// Only monitored-child entries expose a sync time. Every other managed type maps to null
        /// even when SynchedAt is set.
        /// </summary>
        internal void MapSynchedAt(IMemberConfigurationExpression<File, FileWithTransferStatusDto, DateTime?> options)
        {
            options.MapFrom(source => source.ManagedType == Interoperability.Domains.FileSystem.Model.ManagedFileSystemEntry.ManagedFileSystemEntryType.MonitoredChild ? source.SynchedAt : null);
        }

        internal void MapFileExists(IMemberConfigurationExpression<File, FileWithTransferStatusDto, bool> options)
        {
            options.MapFrom(source => FileSystemExtensions.Exists(source));
        }

        /// <summary>
        /// A file counts as synced only when it has a sync time and no deletion time, so a
        /// once-synced file that was later deleted maps to false.
        /// </summary>
        internal void MapIsSynched(IMemberConfigurationExpression<File, FileWithTransferStatusDto, bool> options)
        {
            options.MapFrom(source => source.SynchedAt != null && source.DeletedAt == null);
        }

        /// <summary>
        /// The existence check runs on the file the transfer item refers to, not on the item
        /// itself.
        /// </summary>
        internal void MapTransferItemExists(IMemberConfigurationExpression<FileTransferItem, FileWithTransferStatusDto, bool> options)
        {
            options.MapFrom(source => FileSystemExtensions.Exists(source.File));
        }

        /// <summary>
        /// Projects the selected database summaries to their names, keeping the order of
        /// DatabasesToBackup.
        /// </summary>
        internal void MapDatabaseNamesForCreate(IMemberConfigurationExpression<DatabaseBackupTaskDto, DatabaseBackupTaskCreateRequestData, List<string>> options)
        {
            options.MapFrom(source => source.DatabasesToBackup.Select(new Func<DatabaseBackupItemSummaryDto, string>(database => database.DatabaseName)));
        }

        /// <summary>
        /// Values are joined with a bare comma, so the days 1, 15 and 28 become "1,15,28". An empty
        /// array gives an empty string. CreateScheduleInfo parses this format back.
        /// </summary>
        internal void MapDaysForCreate(IMemberConfigurationExpression<DatabaseBackupTaskDto, DatabaseBackupTaskCreateRequestData, string> options)
        {
            options.MapFrom(source => string.Join<int>(',', source.ScheduleInfo.Days));
        }

        internal void MapMonthsForCreate(IMemberConfigurationExpression<DatabaseBackupTaskDto, DatabaseBackupTaskCreateRequestData, string> options)
        {
            options.MapFrom(source => string.Join<int>(',', source.ScheduleInfo.Months));
        }

        /// <summary>
        /// Mirrors the create path, so create and update requests carry the same name list and the
        /// same day and month string format.
        /// </summary>
        internal void MapDatabaseNamesForUpdate(IMemberConfigurationExpression<DatabaseBackupTaskDto, DatabaseBackupTaskUpdateRequestData, List<string>> options)
        {
            options.MapFrom(source => source.DatabasesToBackup.Select(new Func<DatabaseBackupItemSummaryDto, string>(database => database.DatabaseName)));
        }

        internal void MapDaysForUpdate(IMemberConfigurationExpression<DatabaseBackupTaskDto, DatabaseBackupTaskUpdateRequestData, string> options)
        {
            options.MapFrom(source => string.Join<int>(',', source.ScheduleInfo.Days));
        }

        internal void MapMonthsForUpdate(IMemberConfigurationExpression<DatabaseBackupTaskDto, DatabaseBackupTaskUpdateRequestData, string> options)
        {
            options.MapFrom(source => string.Join<int>(',', source.ScheduleInfo.Months));
        }

        /// <summary>
        /// Flattens five connection fields into a new DTO, and the server type enum goes across as
        /// its underlying int value.
        /// </summary>
        internal void MapConnectionInfo(IMemberConfigurationExpression<DatabaseBackupTaskInfo, DatabaseBackupTaskDto, DatabaseConnectionInfoDto> options)
        {
            options.MapFrom(source => new DatabaseConnectionInfoDto
            {
                DatabaseType = (int)source.ServerType,
                ServerAddress = source.ServerAddress,
                UserName = source.UserName,
                Password = source.Password,
                DatabaseFilePath = source.DatabaseFilePath
            });
        }

        /// <summary>
        /// Reverses the comma format: "1,,15" splits to [1, 15] because empty entries are dropped,
        /// and a null Days or Months stays null. A non-numeric entry makes int.Parse throw.
        /// StartTime is converted to UTC, and a value of unspecified kind is treated as local time
        /// by ToUniversalTime. Each enum is cast to its int value.
        /// </summary>
        internal TaskScheduleInfoDto CreateScheduleInfo(DatabaseBackupTaskInfo source, DatabaseBackupTaskDto destination)
        {
            return new TaskScheduleInfoDto
            {
                ScheduleType = (int)source.ScheduleType,
                ScheduleCronString = source.CronString,
                StartTime = source.StartTime?.ToUniversalTime(),
                DailyTimeType = (int)source.DailyTimeType,
                Days = source.Days?.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToArray(),
                WeeklyTimeType = (int)source.WeeklyTimeType,
                WeeklyTimeDay = (int)source.WeeklyTimeDay,
                Months = source.Months?.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToArray(),
                Period = source.Period,
                PeriodicTimeType = (int)source.PeriodicTimeType
            };
        }
    }
}
