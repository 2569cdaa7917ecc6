/*
 * Reads database backup history by fetching data through the task manager and the backup file API
 * client, then converting the results to service-layer types with the context mapper.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;
using AutoMapper;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Pagination;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Context;
using System;
using Microsoft.EntityFrameworkCore;
using System.Collections.Generic;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.File;
using System.Linq;
using System.Threading.Tasks;

namespace Sytetor.Backup.Desktop.DatabaseBackup.Service;

public partial class DatabaseBackupService : ServiceBase<IDatabaseBackupContext>, IDatabaseBackupService
{
    public async Task<IEnumerable<FileVersion>> GetFileVersionsFromCloudAsync(IServiceRequest<long> request)
    {
        var databaseBackupItemInfo = await _taskManager.GetDatabaseBackupItemFromCloudAsync(request.Data);
        // When the item has no cloud file, -1 is passed as the file id rather than dereferencing
        // null.
        var versions = await _databaseBackupFileApiClient.GetSqlFileVersionsAsync(databaseBackupItemInfo.CloudFile?.Id ?? -1);

        // This filter is deferred: it keeps versions whose StatusId equals 2 and only runs when
        // the mapper enumerates them.
        var historyVersions = versions.Where(version => version.StatusId == 2);

        // The check covers all versions, not the filtered ones, so if versions exist but none has
        // StatusId 2, the method returns an empty result instead of throwing.
        if (!versions.Any())
            throw Context.MessageFactory.CreateComponentException(this, "Database is not backed up to the cloud yet!", null);

        return Context.Mapper.Map<IEnumerable<FileVersion>>(historyVersions);
    }

    public async Task<PaginationResponse<DatabaseBackupItemStatusInfo>> GetDatabaseBackupItemsHistoryAsync(IServiceRequest<DatabaseBackupTaskHistoryRequest> request)
    {
        // The task id and pagination request pass through unchanged, and the whole paged result is
        // mapped.
        var response = await _taskManager.GetDatabaseBackupItemsHistoryAsync(request.Data.DatabaseBackupTaskId, request.Data.PaginationRequest);
        return Context.Mapper.Map<PaginationResponse<DatabaseBackupItemStatusInfo>>(response);
    }
}
