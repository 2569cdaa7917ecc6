/*
 * Records the outcome of one database backup item run and reads backup items from the cloud API.
 * ProcessOverallResultAsync builds a history record from the request and tries to create it on the
 * cloud side. It then stores the record locally with the returned cloud id, or 0, and updates the
 * item's status, last error and execution time. When the item reaches a finished status other than
 * in-progress, it checks the parent task's overall status. A cloud failure is held back until
 * these local writes are done and is then passed on. The two read methods resolve the API client
 * from the lifetime scope and map cloud results to item info objects; the paged one wraps them
 * with the cloud's pagination info.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autofac;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Pagination;
using Microsoft.EntityFrameworkCore;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Constant;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Middleware;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Enumeration;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model.Core;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Extensions;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using Sytetor.Backup.Desktop.Interoperability.Base.Exceptions;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Activity;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Constant;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Constant.Template;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Component;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Repository;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.DatabaseBackup;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Base;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Base;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Enumeration;
using DatabaseBackupItemInfo = Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models.DatabaseBackupItemInfo;

namespace Sytetor.Backup.Desktop.DatabaseBackup.Component;

public abstract partial class TaskManagerBase : EntityComponentBase<IDatabaseBackupContext>
{
    /// <summary>
    /// Returns true only when the whole sequence completes. Any cloud-side failure is handed to
    /// ThrowIfNotNull at the end, after the local history row and the item status have already been
    /// saved.
    /// </summary>
    public async Task<bool> ProcessOverallResultAsync(
        DatabaseBackupItemHistoryCreateRequestData databaseBackupItemHistoryCreateRequestData)
    {
        var databaseBackupItemRepository =
            _lifetimeScope.Resolve<IDataEntityRepository<DatabaseBackupItem, long>>();

        var dataEntityRepository =
            _lifetimeScope.Resolve<IDataEntityRepository<DbBackupHistory, long>>();

        var apiClientRepositor =
            _lifetimeScope.Resolve<IDatabaseBackupApiClient>();

        // The local item is loaded by the id in the request; its task id and status drive every
        // update below.
        var databaseBackupItem =
            await databaseBackupItemRepository.GetAsync(databaseBackupItemHistoryCreateRequestData.DatabaseBackupItemId);
        
        var dbBackupHistory =
            Context.ObjectFactory.CreateDatabaseBackupHistory(databaseBackupItem,
                databaseBackupItemHistoryCreateRequestData.StartTime,
                databaseBackupItemHistoryCreateRequestData.DurationInSeconds,
                databaseBackupItemHistoryCreateRequestData.Length,
                databaseBackupItemHistoryCreateRequestData.Message,
                databaseBackupItemHistoryCreateRequestData.StatusType,
                databaseBackupItemHistoryCreateRequestData.Progress,
                Context.Data.Lookup.RowStatusTypeActive);

        DatabaseBackupItemHistoryInfo? databaseBackupItemHistory = null;
        // The cloud exception is captured instead of escaping, so a failed API call still lets the
        // history be saved locally and the item status be updated.
        Exception? exceptionHistory = null;
        
        try
        {
            databaseBackupItemHistory =
                await apiClientRepositor.CreateDatabaseBackupItemHistoryAsync(dbBackupHistory);
            
            // Converting a null cloud result into an exception sends a missing record down the
            // same path as a thrown one.
            databaseBackupItemHistory
                .ThrowIfNull("Cloud side creation of database backup item history failed!");
        }
        catch(Exception exception)
        {
            exceptionHistory = exception;
        }

        // Zero marks a history row with no cloud counterpart, for example when the API call above
        // threw.
        dbBackupHistory.CloudId = databaseBackupItemHistory?.Id ?? 0;

        dbBackupHistory.DatabaseBackupItem = null; //Detach relation

        dbBackupHistory = await dataEntityRepository.CreateAsync(dbBackupHistory);

        databaseBackupItem.DatabaseBackupTask = null; //Detach relation

        // The item's status is copied from the saved history row, so the status chosen by the
        // object factory from the request decides the message, timestamp and task check below.
        databaseBackupItem.StatusTypeId = dbBackupHistory.StatusType.Id;
        databaseBackupItem.StatusType = dbBackupHistory.StatusType;
        databaseBackupItem.StatusDate = DateTime.Now;

        // The message is kept only for statuses in UnsuccessfulTaskStatusLookups. A status outside
        // that set writes an empty string, which clears a message left by an earlier failed run.
        databaseBackupItem.LastErrorMessage = Context
                .Data
                .Lookup
                .UnsuccessfulTaskStatusLookups
                .Select(lookup => lookup.Id)
                .Contains(databaseBackupItem.StatusTypeId)
            ? databaseBackupItemHistoryCreateRequestData.Message
            : string.Empty; //Update as latest message

        // LastExecutionTime moves only when a finished status is reached, so intermediate progress
        // reports leave it unchanged.
        if (Context
            .Data
            .Lookup
            .FinishedTaskStatusLookups
            .Any(lookup => lookup.Id == databaseBackupItem.StatusTypeId))
        {
            databaseBackupItem.LastExecutionTime = DateTime.Now;
        }

        await UpdateDatabaseBackupItemAsync(databaseBackupItem);

        // The task-wide check runs only for finished statuses that are not the in-progress status.
        // It runs after UpdateDatabaseBackupItemAsync has saved this item.
        if (Context
                .Data
                .Lookup
                .FinishedTaskStatusLookups
                .Any(lookup => lookup.Id == databaseBackupItem.StatusTypeId) &&
            dbBackupHistory.StatusType.Id != Context.Data.Lookup.DatabaseBackupStatusInProgress.Id)
        {
            await CheckOverallTaskStatusAsync(databaseBackupItem.DatabaseBackupTaskId);
        }

        // This comes last on purpose: the caller learns of the cloud failure, but the local
        // history and item state are already written.
        exceptionHistory
            .ThrowIfNotNull("Cloud side creation of database backup item history failed!");

        return true;
    }
    
    /// <summary>
    /// Looks up one item by its cloud id. A null answer from the API is turned into a component
    /// exception rather than returned, despite the nullable return type.
    /// </summary>
    public async Task<DatabaseBackupItemInfo?> GetDatabaseBackupItemAsync(long databaseBackupItemCloudId)
    {
        var databaseBackupItemCloud =
            await _lifetimeScope
                .Resolve<IDatabaseBackupApiClient>()
                .GetDatabaseBackupItemAsync(databaseBackupItemCloudId);

        if (databaseBackupItemCloud is null)
        {
            throw Context
                .MessageFactory
                .CreateComponentException(this, "Database not found in the cloud!");
        }

        return Context.Mapper.Map<DatabaseBackupItemInfo>(databaseBackupItemCloud);
    }

    /// <summary>
    /// Paging is done by the cloud API; only the returned objects are mapped, and the pagination
    /// info is passed through as received.
    /// </summary>
    public async Task<PaginationResponse<DatabaseBackupItemInfo>> GetDatabaseBackupItemsAsync(
        DatabaseBackupItemRequest databaseBackupItemRequest)
    {
        var databaseItemsCloud =
            await _lifetimeScope
                .Resolve<IDatabaseBackupApiClient>()
                .GetDatabaseBackupItemsAsync(databaseBackupItemRequest);

        return Context.ObjectFactory.CreateDbBackupItemPageResponse(
            Context.Mapper.Map<IEnumerable<DatabaseBackupItemInfo>>(
                databaseItemsCloud.Objects),
            databaseItemsCloud.PaginationInfo);
    }
}
