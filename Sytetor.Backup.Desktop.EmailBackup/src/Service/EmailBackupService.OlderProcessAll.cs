/*
 * Finds file paths that have more than one stored file record and picks one record per such path
 * to favour. It also narrows the stored file transfers to the requested file Ids, and then
 * re-initializes the context invoker. Both repositories are resolved through the scoped component
 * manager and queried with a non-command request that carries no model. The two counts go only to
 * the information log, and the method returns nothing.
 */
using Autofac;
using Autofac.Core;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.Exception;
using Sytetor.Backup.Desktop.Interoperability.Base.Executioner;
using Sytetor.Backup.Desktop.Interoperability.Base.Wrapper;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Component.Manager;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Component.Connection;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Base;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.File;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Component.CachedEntity;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Component.Manager;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Provider.CachedEntity;
using Sytetor.Backup.Desktop.Interoperability.Domains.EmailBackup.Command;
using Sytetor.Backup.Desktop.Interoperability.Domains.EmailBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.EmailBackup.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.CloudOperations;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.LocalOperations;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Provider.CloudOperations;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Provider.LocalOperations;
using Sytetor.Backup.Desktop.Interoperability.Domains.Service.FileSystem.Service;
using Sytetor.Backup.Desktop.Interoperability.Infrastructure.Logger.Arrangements.Logger;
using Sytetor.Backup.Desktop.Interoperability.Infrastructure.Logger.Arrangements.Provider.Logger;
using Sytetor.Backup.Desktop.Interoperability.Infrastructure.Platform.Collections.Common.Handler;
using System;
using System.Linq;
using System.Threading.Tasks;
using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;
using FileSystemEntry = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.FileSystemEntry;
using ManagedFileSystemEntry = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.ManagedFileSystemEntry;
using ManagedFileSystemEntryType = Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.ManagedFileSystemEntry.ManagedFileSystemEntryType;
using ManagedFileSystemEntryMonitoringStatus = Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.ManagedFileSystemEntry.ManagedFileSystemEntryMonitoringStatus;

namespace Sytetor.Backup.Desktop.EmailBackup.Service
{
    public partial class EmailBackupService : ServiceBase<IEmailBackupContext>, IEmailBackupService
    {
        /// <summary>
        /// requestInternal.Model holds file Ids, and only transfers whose file Id appears in it are
        /// kept. The two repository fetches are awaited one after the other.
        /// </summary>
        public async Task ProcessAllAsync(IServiceRequest<long[]> requestInternal)
        {
            // A non-command request with the Undefined model, so the repository is asked for every
            // file record without a filter.
            var serviceRequest = new ServiceRequest<Undefined>()
            {
                IsCommand = false,
                Model = Undefined.Instance,
            };

            var fileRepository = ScopedComponentManager.Execute(
                s => s.GetScoped<IFileRepository>()
            );

            var fileResult = await fileRepository.FetchAllAsync(serviceRequest);

            // Files are grouped by Path, and each group becomes a DuplicateSet whose FavouredItem
            // comes from a fallback chain. Each tier is a filter plus MaxBy, which yields null on
            // an empty match, so ?? moves on to the next tier. The first tiers need a CloudId, no
            // deletion and a SynchedAt, and the latest SynchedAt wins. The next tiers drop
            // SynchedAt and take the highest CloudId, then deleted records are allowed, and
            // finally CloudId is dropped and the highest Id wins. Within each level, File type
            // with Inherited monitoring is preferred before looser matches.
            var duplicateResult = fileResult.Model
                .GroupBy(file => file.Path, (path, files) =>
                {
                    // Sorting by descending Id means that when MaxBy ties on a key, the first
                    // element it meets, the one with the highest Id, is kept. The sorted list is
                    // also what becomes Items.
                    files = files.OrderByDescending(file => file.Id).ToList();

                    // Example: a group holds Id 5 (CloudId 20, deleted), Id 7 (no CloudId) and Id
                    // 9 (CloudId 12, not deleted, no SynchedAt, File, Inherited). The three
                    // SynchedAt tiers find nothing, and the fourth tier matches only Id 9, so Id 9
                    // is favoured. The last tier always picks something, because a group is never
                    // empty.
                    return new DuplicateSet<string, File>()
                    {
                        Key = path,
                        Items = files,
                        FavouredItem = files.Where(file => file.CloudId.HasValue && !file.DeletedAt.HasValue && file.SynchedAt.HasValue && file.ManagedType == ManagedFileSystemEntryType.File && file.MonitoringStatus == ManagedFileSystemEntryMonitoringStatus.Inherited)
                            .MaxBy(file => file.SynchedAt) ??

                            files.Where(file => file.CloudId.HasValue && !file.DeletedAt.HasValue && file.SynchedAt.HasValue && file.ManagedType == ManagedFileSystemEntryType.File)
                            .MaxBy(file => file.SynchedAt) ??

                            files.Where(file => file.CloudId.HasValue && !file.DeletedAt.HasValue && file.SynchedAt.HasValue)
                            .MaxBy(file => file.SynchedAt) ??

                            files.Where(file => file.CloudId.HasValue && !file.DeletedAt.HasValue && file.ManagedType == ManagedFileSystemEntryType.File && file.MonitoringStatus == ManagedFileSystemEntryMonitoringStatus.Inherited)
                            .MaxBy(file => file.CloudId) ??

                            files.Where(file => file.CloudId.HasValue && !file.DeletedAt.HasValue && file.ManagedType == ManagedFileSystemEntryType.File)
                            .MaxBy(file => file.CloudId) ??

                            files.Where(file => file.CloudId.HasValue && !file.DeletedAt.HasValue)
                            .MaxBy(file => file.CloudId) ??

                            files.Where(file => file.CloudId.HasValue && file.ManagedType == ManagedFileSystemEntryType.File && file.MonitoringStatus == ManagedFileSystemEntryMonitoringStatus.Inherited)
                            .MaxBy(file => file.CloudId) ??

                            files.Where(file => file.CloudId.HasValue && file.ManagedType == ManagedFileSystemEntryType.File)
                            .MaxBy(file => file.CloudId) ??

                            files.Where(file => file.CloudId.HasValue)
                            .MaxBy(file => file.CloudId) ??

                            files.Where(file => !file.DeletedAt.HasValue && file.ManagedType == ManagedFileSystemEntryType.File && file.MonitoringStatus == ManagedFileSystemEntryMonitoringStatus.Inherited)
                            .MaxBy(file => file.Id) ??

                            files.Where(file => !file.DeletedAt.HasValue && file.ManagedType == ManagedFileSystemEntryType.File)
                            .MaxBy(file => file.Id) ??

                            files.Where(file => !file.DeletedAt.HasValue)
                            .MaxBy(file => file.Id) ??

                            files.MaxBy(file => file.Id),
                    };
                })
                .Where(item => item.Items.Count() > 1);

            // duplicateResult is lazy, so Count() is what runs the grouping and the favoured-item
            // selection. The Where keeps only paths with more than one record, so a path stored
            // once is not counted.
            OnLogInformation($"Email backup started for [{duplicateResult.Count()}] duplicate items");

            // A separate non-command request with the Undefined model, used for the transfer
            // fetch.
            var fileTransferRequest = new ServiceRequest<Undefined>()
            {
                IsCommand = false,
                Model = Undefined.Instance,
            };

            // The transfer repository is resolved through the same scoped component manager as the
            // file repository.
            var fileTransferRepository = ScopedComponentManager.Execute(
                s => s.GetScoped<IFileTransferRepository>()
            );

            // Returns every stored transfer record, each carrying its File, which the filter below
            // reads.
            var fileTransferResult = await fileTransferRepository.FetchAllAsync(fileTransferRequest);

            // Keeps transfers whose file is of File type, not deleted, has a CloudId, has
            // Inherited monitoring and has an Id among the requested ones. An empty Id array
            // therefore leaves nothing. ToList materializes the result, so the Count in the log is
            // read from the list rather than by enumerating again.
            var fileTransferItems = fileTransferResult.Model
                .Where(item => item.File.ManagedType == ManagedFileSystemEntryType.File
                               && !item.File.DeletedAt.HasValue
                               && item.File.CloudId.HasValue
                               && item.File.MonitoringStatus == ManagedFileSystemEntryMonitoringStatus.Inherited)
                .Where(item => requestInternal.Model.Contains(item.File.Id))
                .ToList();

            // Logs how many transfers passed both filters.
            OnLogInformation($"Email backup started for [{fileTransferItems.Count}] user needs email backup");

            // Runs only after both fetches and both log lines have completed, and re-initializes
            // the contextInvoker held by the service.
            await contextInvoker.ReInitializeAsync();
        }
    }
}
