/*
 * Private helpers on the partial AutoMapper profile that flatten and deduplicate restore tasks and
 * restore data. Two helpers reduce source entities to distinct strings: one combines each task's
 * source IP with each of its data sources, and the other takes just the source IP. Two overloads
 * of GetDistinctDestination rebuild each DTO as a new instance and then drop duplicates using an
 * ObjectPropertiesComparer in place of default equality. Every helper returns a lazy LINQ query,
 * so nothing runs until the result is enumerated.
 */
using System.Collections.Generic;
using System.Linq;
using AutoMapper;
using Sytetor.Backup.Desktop.APIService.Models.Application;
using Sytetor.Backup.Desktop.APIService.Models.Archive;
using Sytetor.Backup.Desktop.APIService.Models.Configuration;
using Sytetor.Backup.Desktop.APIService.Models.DatabaseBackup.TwoWay;
using Sytetor.Backup.Desktop.Interoperability.Base.Filter;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Audit;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models.USN;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.WebSocket.DataAccess.Models;
using Sytetor.Backup.Desktop.Interoperability.Utilities;
using USNBackup;
using Sytetor.Backup.Desktop.APIService.Models.EmailBackup;
using Sytetor.Backup.Desktop.APIService.Models.USNDatabaseBackup;
using Sytetor.Backup.Desktop.APIService.Models.WebSocket;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Filter;
using Sytetor.Backup.Desktop.Interoperability.Base;
using Sytetor.Backup.Desktop.APIService.Helpers;
using Sytetor.Backup.Desktop.Interoperability.Domains.EmailBackup.Models;
using Sytetor.Backup.Desktop.APIService.Models.Users;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;
using Sytetor.Backup.Desktop.APIService.Models.FileSystem;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.Contract;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.Requests;
using Sytetor.Backup.Desktop.Communication.Requests;
using Sytetor.Backup.Desktop.Share.Interoperability;
using Sytetor.Backup.Desktop.Interoperability.Base.InformativeApi;
using Sytetor.Backup.Desktop.APIService.Models.Martix;
using Sytetor.Backup.Desktop.Interoperability.Domains.Martix.Model;

namespace Sytetor.Backup.Desktop.APIService.TypeMappings
{
    public partial class ApiServiceTypeMappingProfile : Profile
    {
        /// <summary>
        /// Produces one "SourceIp DataSource" string per task and data item pair, with duplicates
        /// removed.
        /// </summary>
        private IEnumerable<string> GetDistinctRestoreTaskList(IEnumerable<RestoreTask> source)
        {
            // The SelectMany result selector pairs each task with each of its data items, so a
            // task with an empty Data collection adds nothing. For example, a task with SourceIp
            // "x" and data sources "A", "A" and "B" yields "x A", "x A" and "x B", and Distinct
            // keeps "x A" and "x B". Distinct here uses default string equality, which is
            // case-sensitive.
            return source.SelectMany(p => p.Data, (a, b) => $"{a.SourceIp} {b.DataSource}").Distinct();
        }

        /// <summary>
        /// Rebuilds each RestoreTaskDTO with its two file counts derived from Data, then collapses
        /// duplicates.
        /// </summary>
        private IEnumerable<RestoreTaskDTO> GetDistinctDestination(IEnumerable<RestoreTaskDTO> destination)
        {
            // Most properties are copied from the input, but RestoredFileCount and
            // SuccessFileCount ignore the input's values and are recounted from Data. For example,
            // three items with two Processed and one Succeded give 2 and 1. Because these are new
            // instances, the input DTOs are not modified. Any property left out of this
            // initializer keeps the value the parameterless constructor gives it.
            return destination.Select(p => new RestoreTaskDTO
            {
                FilterMode = p.FilterMode,
                FilterType = p.FilterType,
                DateTime = p.DateTime,
                DestinationCategory = p.DestinationCategory,
                DestinationName = p.DestinationName,
                HashAlgorithm = p.HashAlgorithm,
                Id = p.Id,
                ScheduledDuration = p.ScheduledDuration,
                ArchiveOriginalPath = p.ArchiveOriginalPath,
                AttemptCount = p.AttemptCount,
                Creator = p.Creator,
                Data = p.Data,
                ErrorCode = p.ErrorCode,
                ErrorMessage = p.ErrorMessage,
                GroupCode = p.GroupCode,
                Manual = p.Manual,
                NodeCode = p.NodeCode,
                Processed = p.Processed,
                ProtocolVersion = p.ProtocolVersion,
                SourceCategory = p.SourceCategory,
                SourceIp = p.SourceIp,
                SourceName = p.SourceName,
                Status = p.Status,
                Tag = p.Tag,
                TargetIp = p.TargetIp,
                TargetName = p.TargetName,
                TargetUser = p.TargetUser,
                TaskId = p.TaskId,
                TaskType = p.TaskType,
                TotalFileCount = p.TotalFileCount,
                TotalSize = p.TotalSize,
                TryIntervalSeconds = p.TryIntervalSeconds,
                TryMaxCount = p.TryMaxCount,
                TryTime = p.TryTime,
                RestoredFileCount = p.Data.Count(td => td.Processed),
                SuccessFileCount = p.Data.Count(td => td.Succeded),
            }).Distinct(new ObjectPropertiesComparer<RestoreTaskDTO>());
        }

        /// <summary>
        /// Returns each distinct SourceIp among the restore data entries.
        /// </summary>
        private IEnumerable<string> GetDistinctRestoreDataList(IEnumerable<RestoreData> source)
        {
            // Only the IP is kept, so entries that differ in any other field but share an IP
            // collapse to one string; the order of first occurrence is preserved.
            return source.Select(p => p.SourceIp).Distinct();
        }

        /// <summary>
        /// Overload for RestoreDataDto that copies each item into a new instance, then removes
        /// duplicates with the comparer.
        /// </summary>
        private IEnumerable<RestoreDataDto> GetDistinctDestination(IEnumerable<RestoreDataDto> destination)
        {
            // Unlike the task overload, nothing is recomputed: each value is taken as it stands.
            // Any property missing from this list keeps its constructor default on the copy, which
            // can affect what the comparer treats as equal.
            return destination.Select(p => new RestoreDataDto
            {
                DataSource = p.DataSource,
                DestinationUser = p.DestinationUser,
                TaskId = p.TaskId,
                Succeded = p.Succeded,
                SourceIp = p.SourceIp,
                SourcePort = p.SourcePort,
                SpecialFolder = p.SpecialFolder,
                Processed = p.Processed,
                DestinationIp = p.DestinationIp,
                Duration = p.Duration,
                ErrorCode = p.ErrorCode,
                ErrorMessage = p.ErrorMessage,
                FileCount = p.FileCount,
                StatusCode = p.StatusCode,
                StatusMessage = p.StatusMessage,
                TempData = p.TempData,
                TotalFileCount = p.TotalFileCount,
                TotalSize = p.TotalSize,
                DateTime = p.DateTime,
                DestinationPort = p.DestinationPort,
                Manual = p.Manual,
                DestinationName = p.DestinationName,
                RestoreTaskDatabaseId = p.RestoreTaskDatabaseId,
                ArchiveOriginalPath = p.ArchiveOriginalPath,
                Data = p.Data,
                DeviceTag = p.DeviceTag,
                DatabasesIsRestored = p.DatabasesIsRestored
            }).Distinct(new ObjectPropertiesComparer<RestoreDataDto>());
        }
    }
}
