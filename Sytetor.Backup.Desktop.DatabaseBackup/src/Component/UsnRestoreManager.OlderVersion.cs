/*
 * Restores SQL Server databases from backups in one of four ways, chosen by the order type:
 * attaching MDF/LDF files already on disk, downloading backup files and attaching them, or
 * queueing VSS metadata into a SQLRestoreManager that is then submitted, told per database how it
 * went, and post-processed. Each way validates the request, stores a RestoreOrder with one Waiting
 * RestoreOrderItem per request item, and then saves each status change through the shared
 * InProgressRestoreOrder and InProgressRestoreOrderItem. A non-null InProgressRestoreOrder blocks
 * another restore until Reset clears it. Failures are saved on the records and rethrown as
 * component exceptions, and the getters reload those records for progress display.
 */
using Autofac;
using FirebirdSql.Data.FirebirdClient;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;
using Sytetor.Backup.Desktop.DatabaseBackup.Factory;
using Sytetor.Backup.Desktop.Interoperability.Base.Configuration;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component.Exception;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Activity;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Base.Service.UsnBackup;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.File;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Component;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models.USN;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using Sytetor.Backup.Desktop.Interoperability.Infrastructure.Service;
using Sytetor.Backup.Desktop.USNBackup;
using Sytetor.Backup.Desktop.USNBackup.Exceptions;
using Sytetor.Backup.Desktop.USNBackup.Extensions;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.RegularExpressions;
using static USN.Win32.CLR.Const;

namespace Sytetor.Backup.Desktop.DatabaseBackup.Component
{
    /// <summary>
    /// Context and Logger come from ComponentBase. Context supplies the message factory used for
    /// every thrown component exception, and the services scope from which the downloader is
    /// resolved.
    /// </summary>
    public class UsnRestoreManager : ComponentBase<IDatabaseBackupContext>, IUsnRestoreManager
    {
        /// <summary>
        /// Supplies download operations for backup files, the metadata download operation, and the
        /// cloud file details that give item names in GetInProgressRestoreOrder.
        /// </summary>
        private readonly IUsnFileApiClient _usnFileApiClient;
        /// <summary>
        /// Streams a metadata file to a local path in DownloadMetaDataAsync.
        /// </summary>
        private readonly IUsnStreamApiClient _usnStreamApiClient;
        /// <summary>
        /// Queried by the backup file's cloud id, both for the original directory in GetActualPath
        /// and for the DbName and Id used by GetVersionName.
        /// </summary>
        private readonly IDataEntityRepository<DatabaseBackupItem, long> _databaseBackupItemRepository;
        /// <summary>
        /// Holds the RestoreOrder rows that UpdateRestoreOrder rewrites and
        /// GetInProgressRestoreOrder reloads.
        /// </summary>
        private readonly IDataEntityRepository<RestoreOrder, long> _restoreOrderRepository;
        /// <summary>
        /// Holds one row per request item; the status of each row is saved through
        /// UpdateRestoreOrderItem.
        /// </summary>
        private readonly IDataEntityRepository<RestoreOrderItem, long> _restoreOrderItemRepository;
        /// <summary>
        /// Looked up by cloud id to get the File record that the metadata download request takes.
        /// </summary>
        private readonly IDataEntityRepository<Domains.DataAccess.Model.File, long> _fileRepository;
        

        /// <summary>
        /// The lifetime scope is handed to the base component, and the clients and repositories are
        /// kept for the restore steps.
        /// </summary>
        public UsnRestoreManager(
            ILifetimeScope scope,
            IUsnFileApiClient usnFileApiClient,
            IUsnStreamApiClient usnStreamApiClient,
            IDataEntityRepository<RestoreOrder, long> restoreOrderRepository,
            IDataEntityRepository<RestoreOrderItem, long> restoreOrderItemRepository,
            IDataEntityRepository<DatabaseBackupItem, long> databaseBackupItemRepository,
            IDataEntityRepository<Domains.DataAccess.Model.File, long> fileRepository) : base(scope)
        {
            _usnFileApiClient = usnFileApiClient;
            _usnStreamApiClient = usnStreamApiClient;
            _restoreOrderRepository = restoreOrderRepository;
            _restoreOrderItemRepository = restoreOrderItemRepository;
            _databaseBackupItemRepository = databaseBackupItemRepository;
            _fileRepository = fileRepository;
        }

        /// <summary>
        /// Non-null from order creation until Reset. Validate rejects new orders while it is set,
        /// and DownloadAsync reads its ServerAddress, so DownloadAsync has to run while an order is
        /// in progress.
        /// </summary>
        private RestoreOrder? InProgressRestoreOrder { get; set; }
        /// <summary>
        /// Kept apart from the order object because Reset clears only the object, so
        /// GetInProgressRestoreOrder can still reload the last order and its final status.
        /// </summary>
        private long InProgressRestoreOrderId;
        /// <summary>
        /// Points at the item being worked on; UpdateRestoreOrderItem saves whatever it refers to.
        /// Reset does not clear it, so it still names the last handled item after the order ends.
        /// </summary>
        public RestoreOrderItem? InProgressRestoreOrderItem { get; set; }

        /// <summary>
        /// Dispatches on the order type. An unknown type returns false without validating or
        /// creating any record; the known types return true on success and throw on failure.
        /// </summary>
        public async Task<bool> Restore(UsnRestoreOrder usnRestoreOrder)
        {
            
            switch (usnRestoreOrder.Type)
            {
                case UsnRestoreOrderType.AttachDatabase:
                    return await BrowseRestore(usnRestoreOrder);
                case UsnRestoreOrderType.FileRestore:
                    return await FileRestore(usnRestoreOrder);
                case UsnRestoreOrderType.VssFileRestore:
                    return await VssFileRestore(usnRestoreOrder);
                case UsnRestoreOrderType.VssAttachDatabase:
                    return await VssBrowseRestore(usnRestoreOrder);
                default:
                    return false;
            }
        }
        
        /// <summary>
        /// Attaches MDF/LDF pairs that are already on disk. An item failure is recorded and the
        /// loop moves on, so one bad pair does not stop the others.
        /// </summary>
        private async Task<bool> BrowseRestore(UsnRestoreOrder usnRestoreOrder)
        {
            // Validation runs before the try, so a rejection, such as a restore already in
            // progress, throws without touching the current order or creating records.
            Validate(usnRestoreOrder);

            try
            {
                Logger.LogDebug($"Validation Done For Browse Restore");

                // Built once and reused for every item; the log shows it with the password masked
                // by '*'.
                var connectionString = GetConnectionString(usnRestoreOrder);
                Logger.LogDebug($"Connection string is : {{ConnectionString}}", connectionString.TrimPassword('*'));

                // Every request item gets a Waiting row here, before any attach starts, so
                // progress readers see the full list from the start.
                var restoreOrder = await CreateRestoreOrder(usnRestoreOrder);
                Logger.LogDebug($"Restore object created. Object Id  : {{Id}}", restoreOrder.Id);
                // Assigning the order only after the awaited create is what makes Validate reject
                // a later call from this point on.
                InProgressRestoreOrder = restoreOrder;
                InProgressRestoreOrderId = restoreOrder.Id;
                foreach (var restore in usnRestoreOrder.Items)
                {
                    Logger.LogDebug($"Restore started for MDF Path : {{MdfPath}} , Overwrite  : {{Overwrite}} , LDFPath : {{LdfPath}}", restore.MdfPath, restore.Overwrite, restore.GetLdfPath());
                    try
                    {
                        // Matches the request item to its row by MdfPath, which CreateRestoreOrder
                        // copied from the same request item. With two items sharing one MdfPath,
                        // both map to the first row.
                        InProgressRestoreOrderItem = restoreOrder.RestoreOrderItems.FirstOrDefault(op => op.MdfPath == restore.MdfPath);

                        InProgressRestoreOrderItem.Status = Domains.DatabaseBackup.Models.RestoreOrderStatus.InProgress;
                        // Saved before the attach so that progress readers see the item as running
                        // during the long SQL command.
                        await UpdateRestoreOrderItem();

                        // The database name is the MDF file name without extension, e.g.
                        // "D:\Restore\Sales.mdf" gives "Sales". The order's DatabaseName ends up
                        // holding the last item's name.
                        var name = Path.GetFileNameWithoutExtension(restore.MdfPath);
                        InProgressRestoreOrder.DatabaseName = name;
                        Logger.LogDebug($"Database Restore will start. Name is :{{DatabaseName}}", name);
                        InProgressRestoreOrderItem.Description = "InProgress..";

                        // Runs synchronously and can block for up to the command timeout set in
                        // RestoreDatabase.
                        RestoreDatabase(restore.MdfPath, restore.GetLdfPath(), name, connectionString, restore.Overwrite);

                        InProgressRestoreOrderItem.Status = Domains.DatabaseBackup.Models.RestoreOrderStatus.Success;
                        InProgressRestoreOrderItem.EndDate = DateTime.Now;
                        InProgressRestoreOrderItem.Description = "Ok.";
                        await UpdateRestoreOrderItem();
                        Logger.LogDebug($"Browse Restore is Done.");
                    }
                    catch (Exception ex)
                    {
                        // The failure is saved on this item only and the loop continues with the
                        // next request item.
                        InProgressRestoreOrderItem.Status = Domains.DatabaseBackup.Models.RestoreOrderStatus.Fail;
                        InProgressRestoreOrderItem.Description = ex.Message;
                        InProgressRestoreOrderItem.EndDate = DateTime.Now;
                        await UpdateRestoreOrderItem();
                    }
                }

                // The order is marked successful and Reset once, after all items; with no item
                // attached it fails with the last item's error.
                if (!restoreOrder.RestoreOrderItems.Any(op => op.Status == Domains.DatabaseBackup.Models.RestoreOrderStatus.Success))
                    throw new Exception(InProgressRestoreOrderItem.Description);
                InProgressRestoreOrder.Status = Domains.DatabaseBackup.Models.RestoreOrderStatus.Success;
                InProgressRestoreOrder.EndDate = DateTime.Now;
                InProgressRestoreOrder.Description = "Ok.";
                await UpdateRestoreOrder();

                Reset();
            }
            catch (Exception ex)
            {
                // Reached when the connection string, order creation or the final success check
                // throws. After the success check, the current item is the last one handled, so it
                // is marked Fail again with the same message.
                InProgressRestoreOrderItem.Status = Domains.DatabaseBackup.Models.RestoreOrderStatus.Fail;
                InProgressRestoreOrderItem.EndDate = DateTime.Now;
                InProgressRestoreOrderItem.Description = ex.Message;
                await UpdateRestoreOrderItem();

                InProgressRestoreOrder.Status = Domains.DatabaseBackup.Models.RestoreOrderStatus.Fail;
                InProgressRestoreOrder.Description = ex.Message;
                InProgressRestoreOrder.EndDate = DateTime.Now;
                await UpdateRestoreOrder();

                Reset();

                // Only the message is passed on; the original exception is not kept in the thrown
                // component exception.
                throw Context.MessageFactory.CreateComponentException(this, ex.Message);
            }

            Reset();
            return true;
        }
        /// <summary>
        /// Downloads each item's backup files and attaches them. Unlike BrowseRestore, an item
        /// failure is rethrown, so the whole order fails and any later items stay Waiting.
        /// </summary>
        private async Task<bool> FileRestore(UsnRestoreOrder usnRestoreOrder)
        {
            Logger.LogDebug($"Valdiation started");
            Validate(usnRestoreOrder);

            try
            {
                Logger.LogDebug($"Validation Done For File Restore");

                var connectionString = GetConnectionString(usnRestoreOrder);
                Logger.LogDebug($"Connection string is : {{ConnectionString}}", connectionString.TrimPassword('-'));

                var restoreOrder = await CreateRestoreOrder(usnRestoreOrder);
                Logger.LogDebug("Restore object created. Object Id  : {Id}", restoreOrder.Id);
                InProgressRestoreOrder = restoreOrder;
                InProgressRestoreOrderId = restoreOrder.Id;

                foreach (var restore in usnRestoreOrder.Items)
                {
                    Logger.LogDebug("Restore is started for File Id: {FileId}, Overwrite : {Overwrite}", restore.FileId, restore.Overwrite);

                    try
                    {
                        // File restore items are matched to their rows by cloud file id, not by
                        // path.
                        InProgressRestoreOrderItem = InProgressRestoreOrder.RestoreOrderItems.FirstOrDefault(op => op.CloudFileId == restore.FileId);

                        InProgressRestoreOrderItem.Status = Domains.DatabaseBackup.Models.RestoreOrderStatus.InProgress;
                        await UpdateRestoreOrderItem();
                        Logger.LogDebug("Restore files is downloading...");

                        // The result maps "mdf" and "ldf" to the downloaded file paths; the target
                        // directory is chosen inside DownloadAsync from the three path flags.
                        var downloadOperations = await DownloadAsync(restore.FileId, restore.Version, restore.FolderPath, restore.UseOriginalPath, restore.UseActualPath);
                        // With nothing to download, the item is left InProgress and skipped, and
                        // the order can still be marked Success afterwards.
                        if (!downloadOperations.Any())
                        {
                            Logger.LogDebug("No Operation found to download for cloud file with id {FileId}", restore.FileId);
                            continue;
                        }

                        Logger.LogDebug("Restore files is done");


                        // A missing key leaves its path null. RestoreDatabase then throws when it
                        // builds a FileInfo for that path, which fails the item and, through the
                        // rethrow, the order.
                        downloadOperations.TryGetValue("mdf", out var mdfPath);
                        downloadOperations.TryGetValue("ldf", out var ldfPath);
                        var dbName = Path.GetFileNameWithoutExtension(mdfPath);

                        RestoreDatabase(mdfPath, ldfPath, dbName, connectionString, restore.Overwrite);

                        Logger.LogDebug("File Restore is Done.");

                        // The downloaded paths are written back so that GetInProgressRestoreOrder
                        // can derive the database name from MdfPath.
                        InProgressRestoreOrderItem.LdfPath = ldfPath;
                        InProgressRestoreOrderItem.MdfPath = mdfPath;
                        InProgressRestoreOrderItem.Status = Domains.DatabaseBackup.Models.RestoreOrderStatus.Success;
                        InProgressRestoreOrderItem.EndDate = DateTime.Now;
                        InProgressRestoreOrderItem.Description = "Ok.";
                        await UpdateRestoreOrderItem();
                    }
                    catch (Exception ex)
                    {
                        InProgressRestoreOrderItem.Status = Domains.DatabaseBackup.Models.RestoreOrderStatus.Fail;
                        InProgressRestoreOrderItem.Description = ex.Message;
                        InProgressRestoreOrderItem.EndDate = DateTime.Now;
                        await UpdateRestoreOrderItem();
                        throw;
                    }
                }

                InProgressRestoreOrder.Status = Domains.DatabaseBackup.Models.RestoreOrderStatus.Success;
                InProgressRestoreOrder.Description = "Ok.";
                InProgressRestoreOrder.EndDate = DateTime.Now;
                await UpdateRestoreOrder();
                Reset();
                return true;
            }
            catch (Exception ex)
            {
                // Item rows were already marked Fail in the inner catch when an item caused this;
                // here only the order is closed, logged and rethrown.
                InProgressRestoreOrder.Status = Domains.DatabaseBackup.Models.RestoreOrderStatus.Fail;
                InProgressRestoreOrder.Description = ex.Message;
                InProgressRestoreOrder.EndDate = DateTime.Now;
                await UpdateRestoreOrder();
                Reset();
                Logger.LogError(ex, "USN restore failed!");
                throw Context.MessageFactory.CreateComponentException(this, ex.Message);
            }
        }
        /// <summary>
        /// Restores through SQLRestoreManager in two passes. The first pass downloads metadata per
        /// item and queues it with a rename map. After SubmitRestore, the second pass downloads the
        /// data files and reports each database as succeeded or failed, then PostOperation runs.
        /// Any exception fails the order and frees the manager.
        /// </summary>
        private async Task<bool> VssFileRestore(UsnRestoreOrder usnRestoreOrder)
        {
            Logger.LogDebug($"Valdiation started");
            Validate(usnRestoreOrder);

            Logger.LogDebug($"Sql restore manager created");
            // Created before the try so that the catch can always free it; its ErrorEnum is
            // checked at once for a construction error.
            var manager = new SQLRestoreManager();

            try
            {
                var restoreOrder = await CreateRestoreOrder(usnRestoreOrder);
                Logger.LogDebug("Restore object created. Object Id  : {Id}", restoreOrder.Id);
                InProgressRestoreOrder = restoreOrder;
                InProgressRestoreOrderId = restoreOrder.Id;

                if (manager.ErrorEnum == NAR_VSS_SQL_RESTORE_ERROR.SQL_RESTORE_STATUS_OK)
                {
                    foreach (var restore in usnRestoreOrder.Items)
                    {
                        Logger.LogDebug($"Vss Restore is started for File Id: {{FileId}}", restore.FileId);

                        try
                        {
                            InProgressRestoreOrderItem = InProgressRestoreOrder.RestoreOrderItems.FirstOrDefault(op => op.CloudFileId == restore.FileId);

                            InProgressRestoreOrderItem.Status = Domains.DatabaseBackup.Models.RestoreOrderStatus.InProgress;
                            await UpdateRestoreOrderItem();

                            Logger.LogDebug($"Metadata is dowloading....");

                            // GetVersionName dereferences this record, so a backup file with no
                            // DatabaseBackupItem fails the item and the order.
                            var databaseBackupItem = (await _databaseBackupItemRepository.QueryAsync(op => op.BackupFile.CloudId == restore.FileId)).FirstOrDefault();

                            var versionName = GetVersionName(databaseBackupItem);

                            // The metadata lands in restore.FolderPath under the version name,
                            // replacing any file of the same name.
                            var metaDataPath = await DownloadMetaDataAsync(restore.FileId, restore.Version, versionName, restore.FolderPath);
                            Logger.LogDebug($"Metadata is downloaded");

                            // This operation list only supplies file names for the rename map; the
                            // second pass asks for it again because DownloadAsync is called
                            // without the operations argument.
                            var operationResult = await _usnFileApiClient.GetDownloadFileOperationAsync(restore.FileId, restore.Version?.ToString());
                            var actualPath = await GetActualPath(restore.FileId);
                            string path = restore.UseActualPath ? actualPath : restore.FolderPath;

                            // Every file of the backup keeps its original name and is sent to the
                            // same directory. With UseActualPath set and no actual path found,
                            // that directory is null.
                            var restoreNameMaps = operationResult.Select(op =>
                                                                    new SQLRestoreNameMap
                                                                    {
                                                                        OriginalName = op.FileName,
                                                                        RestoredDirectory = path
                                                                    }).ToList();
                            // The returned result is only logged, not checked; failures show up
                            // later through SubmitRestore or PostOperation.
                            var result = manager.QueueWithRename(metaDataPath, restoreNameMaps);

                            // Kept on the request item for the second pass, where MetaPath
                            // identifies the instance and database to report.
                            restore.Operation = operationResult;
                            restore.MetaPath = metaDataPath;

                            Logger.LogDebug("Queue is created for {VersionName}. Result is :{Result}", versionName, result);
                        }
                        catch (Exception ex)
                        {
                            InProgressRestoreOrderItem.Status = Domains.DatabaseBackup.Models.RestoreOrderStatus.Fail;
                            InProgressRestoreOrderItem.Description = ex.Message;
                            InProgressRestoreOrderItem.EndDate = DateTime.Now;
                            await UpdateRestoreOrderItem();
                            throw;
                        }
                    }

                    Logger.LogDebug($"Manager is submitting restore");
                    if (manager.SubmitRestore())
                    {
                        Logger.LogDebug($"Manager is submitted restore");

                        // The second pass runs only after a successful submit and goes over the
                        // same request items in the same order.
                        foreach (var restore in usnRestoreOrder.Items)
                        {
                            InProgressRestoreOrderItem = InProgressRestoreOrder.RestoreOrderItems.FirstOrDefault(op => op.CloudFileId == restore.FileId);

                            InProgressRestoreOrderItem.Status = Domains.DatabaseBackup.Models.RestoreOrderStatus.InProgress;
                            await UpdateRestoreOrderItem();

                            Logger.LogDebug($"Restore files is downloading...");


                            var downloadOperations = await DownloadAsync(restore.FileId, restore.Version, restore.FolderPath, restore.UseOriginalPath, restore.UseActualPath);

                            // The instance and database name read from the metadata tell the
                            // manager which queued database each report refers to.
                            var sqlVersion = Utility.GetSQLVersion(restore.MetaPath);

                            if (!downloadOperations.Any())
                            {
                                Logger.LogDebug("No Operation found to download for cloud file with id {FileId}", restore.FileId);
                                // The item is left InProgress, and the database is reported as
                                // failed so the manager can finish the rest.
                                manager.ReportAsFailed(sqlVersion.InstanceName, sqlVersion.DatabaseName);

                                continue;
                            }
                            manager.ReportAsSucceeded(sqlVersion.InstanceName, sqlVersion.DatabaseName);

                                              
                            downloadOperations.TryGetValue("mdf", out var mdfPath);
                            downloadOperations.TryGetValue("ldf", out var ldfPath);

                            InProgressRestoreOrderItem.LdfPath = ldfPath;
                            InProgressRestoreOrderItem.MdfPath = mdfPath;
                            InProgressRestoreOrderItem.Status = Domains.DatabaseBackup.Models.RestoreOrderStatus.Success;
                            InProgressRestoreOrderItem.EndDate = DateTime.Now;
                            InProgressRestoreOrderItem.Description = "Ok.";
                            await UpdateRestoreOrderItem();                            
                        }

                        // The manager is freed here only when PostOperation returns true; a false
                        // result throws, and on any exception it is freed in the catch.
                        if (manager.PostOperation())
                        {
                            manager.FreeObject();
                        }
                        else
                        {
                            throw new Exception($"PostOperation failed! Enum {manager.ErrorEnum}, description {manager.ErrorDescription}");
                        }
                    }
                    else
                    {
                        throw new Exception($"SubmitRestore failed! Enum {manager.ErrorEnum}, description {manager.ErrorDescription}");
                    }


                    InProgressRestoreOrder.Status = Domains.DatabaseBackup.Models.RestoreOrderStatus.Success;
                    InProgressRestoreOrder.Description = "Ok.";
                    InProgressRestoreOrder.EndDate = DateTime.Now;
                    await UpdateRestoreOrder();
                    Reset();
                    return true;
                }
                else
                {
                    // The manager reported an error right after construction; the catch still
                    // frees it.
                    throw new Exception($"SQLRestoreManager had error, enum {manager.ErrorEnum}, description {manager.ErrorDescription}");
                }
            }
            catch (Exception ex)
            {
                // Item rows are not marked here; only an exception inside the first pass marks its
                // item Fail.
                InProgressRestoreOrder.Status = Domains.DatabaseBackup.Models.RestoreOrderStatus.Fail;
                InProgressRestoreOrder.Description = ex.Message;
                InProgressRestoreOrder.EndDate = DateTime.Now;
                await UpdateRestoreOrder();
                Reset();
                Logger.LogError(ex, "USN restore failed!");
                manager.FreeObject();
                throw Context.MessageFactory.CreateComponentException(this, ex.Message);
            }
        }
        /// <summary>
        /// Restores databases in place from their VSS metadata files, without downloading and
        /// without renaming. Queueing errors are recorded per item and the loop continues; submit
        /// and post-operation failures free the manager and fail the order.
        /// </summary>
        private async Task<bool> VssBrowseRestore(UsnRestoreOrder usnRestoreOrder)
        {
            Validate(usnRestoreOrder);

            Logger.LogDebug($"Sql restore manager created");
            var manager = new SQLRestoreManager();

            try
            {
                Logger.LogDebug($"Validation Done For Browse Restore");
 
                var restoreOrder = await CreateRestoreOrder(usnRestoreOrder);
                Logger.LogDebug($"Restore object created. Object Id  : {{Id}}", restoreOrder.Id);
                InProgressRestoreOrder = restoreOrder;
                InProgressRestoreOrderId = restoreOrder.Id;

                foreach (var restore in usnRestoreOrder.Items)
                {
                    Logger.LogDebug($"Restore started for MDF Path : MetaData: {{MetaPath}}", restore.MetaPath);
                    try
                    {
                        // VSS browse items are matched by MetaPath, which Validate requires to be
                        // non-empty for this type.
                        InProgressRestoreOrderItem = restoreOrder.RestoreOrderItems.FirstOrDefault(op => op.MetaPath == restore.MetaPath);
                        InProgressRestoreOrderItem.Status = Domains.DatabaseBackup.Models.RestoreOrderStatus.InProgress;
                        await UpdateRestoreOrderItem();

                        // The metadata is queued for a restore to its original locations; the
                        // order row is saved after each queue call.
                        manager.QueueInPlace(restore.MetaPath);
                        await UpdateRestoreOrder();
                    }
                    catch (Exception ex)
                    {
                        InProgressRestoreOrderItem.Status = Domains.DatabaseBackup.Models.RestoreOrderStatus.Fail;
                        InProgressRestoreOrderItem.Description = ex.Message;
                        InProgressRestoreOrderItem.EndDate = DateTime.Now;
                        await UpdateRestoreOrderItem();
                    }
                }

                // A false result from SubmitRestore frees the manager and fails the order.
                if (manager.SubmitRestore())
                {
                    foreach (var restore in usnRestoreOrder.Items)
                    {
                        // The instance and database name read from each metadata file identify
                        // which queued database is reported.
                        var sqlVersion = Utility.GetSQLVersion(restore.MetaPath);
                        manager.ReportAsSucceeded(sqlVersion.InstanceName, sqlVersion.DatabaseName);
                    }

                    if (manager.PostOperation())
                    {
                        manager.FreeObject();
                    }
                    else
                    {
                        // The error text is built before FreeObject, so the manager's error fields
                        // are read before the object is released.
                        var error = $"PostOperation failed! Enum {manager.ErrorEnum}, description {manager.ErrorDescription}";
                        manager.FreeObject();
                        throw new Exception(error);
                    }
                }
                else
                {
                    var error = $"SubmitRestore failed! Enum {manager.ErrorEnum}, description {manager.ErrorDescription}";
                    manager.FreeObject();
                    throw new Exception(error);
                }
              

                InProgressRestoreOrder.Status = Domains.DatabaseBackup.Models.RestoreOrderStatus.Success;
                InProgressRestoreOrder.EndDate = DateTime.Now;
                InProgressRestoreOrder.Description = "Ok.";
                await UpdateRestoreOrder();

                Reset();
            }
            catch (Exception ex)
            {
                // The current item is the last one handled or queued, and it is marked Fail with
                // the order's error.
                InProgressRestoreOrderItem.Status = Domains.DatabaseBackup.Models.RestoreOrderStatus.Fail;
                InProgressRestoreOrderItem.EndDate = DateTime.Now;
                InProgressRestoreOrderItem.Description = ex.Message;
                await UpdateRestoreOrderItem();

                InProgressRestoreOrder.Status = Domains.DatabaseBackup.Models.RestoreOrderStatus.Fail;
                InProgressRestoreOrder.Description = ex.Message;
                InProgressRestoreOrder.EndDate = DateTime.Now;
                await UpdateRestoreOrder();
                Reset();
                throw Context.MessageFactory.CreateComponentException(this, ex.Message);
            }

            Reset();
            return true;
        }

        /// <summary>
        /// Rules: no other order in progress; ServerAddress is required for AttachDatabase and
        /// FileRestore, which build a connection string from it. AttachDatabase needs at least one
        /// item, each with MDF and LDF paths that exist on disk. VssAttachDatabase needs a MetaPath
        /// on each item, and an empty list passes. The file restore types get no per-item checks.
        /// </summary>
        private void Validate(UsnRestoreOrder usnRestoreOrder)
        {
            if (InProgressRestoreOrder is not null)
            {
                throw Context.MessageFactory.CreateComponentException(this, "There is a In Progress Restore. Wait Until end");
            }

            if (usnRestoreOrder.Type == UsnRestoreOrderType.AttachDatabase || usnRestoreOrder.Type == UsnRestoreOrderType.FileRestore)
            {
                if (string.IsNullOrEmpty(usnRestoreOrder.ServerAddress))
                {
                    throw Context.MessageFactory.CreateComponentException(this, "ServerAddress Path cannot be empty.");
                }
            }

            if (usnRestoreOrder.Type == UsnRestoreOrderType.AttachDatabase)
            {
                if (usnRestoreOrder.Items == null || usnRestoreOrder.Items.Count == 0)
                {
                    throw Context.MessageFactory.CreateComponentException(this, "UsnItemsNull");
                }

                foreach (var usnItem in usnRestoreOrder.Items)
                {
                    if (string.IsNullOrEmpty(usnItem.MdfPath))
                    {
                        throw Context.MessageFactory.CreateComponentException(this, "MDF Path cannot be empty.");
                    }

                    // The same GetLdfPath call is used later for the attach, so the existence
                    // check here covers the file that gets attached.
                    var ldfPath = usnItem.GetLdfPath();
                    if (string.IsNullOrEmpty(ldfPath))
                    {
                        throw Context.MessageFactory.CreateComponentException(this, "LDF Path cannot be empty.");

                    }
                    if (!File.Exists(usnItem.MdfPath))
                    {
                        throw Context.MessageFactory.CreateComponentException(this, "MDF Path couldnt found.");
                    }
                    if (!File.Exists(ldfPath))
                    {
                        throw Context.MessageFactory.CreateComponentException(this, "LDF Path couldnt found.");
                    }
                }
            }
            else if (usnRestoreOrder.Type == UsnRestoreOrderType.VssAttachDatabase)
            {
                foreach (var usnItem in usnRestoreOrder.Items)
                {
                    if (string.IsNullOrEmpty(usnItem.MetaPath))
                    {
                        throw Context.MessageFactory.CreateComponentException(this, "Metadata Path cannot be empty.");
                    }
                }
            }
        }
        /// <summary>
        /// Grants file access first so that the SQL Server service can open the files. If overwrite
        /// is set and the database exists, MODIFY FILE points logical files dbName and dbName_log
        /// at the new paths. For example, "Sales" maps its files to "Sales" and "Sales_log".
        /// Otherwise, the files are attached as a new database.
        /// </summary>
        private void RestoreDatabase(string mdfPath, string ldfPath, string dbName, string connectionString, bool overwite)
        {
            string query = "";
            SetFileAccessPermissions(mdfPath);
            SetFileAccessPermissions(ldfPath);
            var quotedDbName = QuoteIdentifier(dbName);
            // The existence check opens its own connection and runs only when overwrite is
            // requested, so without overwrite an existing name goes to CREATE DATABASE.
            if (overwite && CheckDbExist(connectionString, dbName))
            {
                query = $"ALTER DATABASE {quotedDbName} MODIFY FILE (NAME = '{EscapeLiteral(dbName)}', FILENAME = '{EscapeLiteral(mdfPath)}'); " +
                        $"ALTER DATABASE {quotedDbName} MODIFY FILE (NAME = '{EscapeLiteral(dbName)}_log', FILENAME = '{EscapeLiteral(ldfPath)}');";
            }
            else
            {
                // The embedded line breaks only format the statement text.
                query = $"CREATE DATABASE {quotedDbName} \r\n                        ON (FILENAME = '{EscapeLiteral(mdfPath)}'), \r\n                        (FILENAME = '{EscapeLiteral(ldfPath)}') \r\n                        FOR ATTACH; ";
            }

            using var connection = new SqlConnection(connectionString);
            connection.Open();
            using var command = new SqlCommand(query, connection);
            command.CommandType = System.Data.CommandType.Text;
            // CommandTimeout is in seconds, so 7200 allows two hours for the attach before the
            // command fails.
            command.CommandTimeout = 7200; //7200 saniyede timeout edecek.
            command.ExecuteNonQuery();
        }
        /// <summary>
        /// Wraps the name in brackets and doubles any closing bracket, e.g. "a]b" becomes "[a]]b]".
        /// A null name gives "[]".
        /// </summary>
        private static string QuoteIdentifier(string name)
        {
            return $"[{name?.Replace("]", "]]")}]";
        }
        /// <summary>
        /// Doubles single quotes for use inside a T-SQL string literal, e.g. "O'Neil.mdf" becomes
        /// "O''Neil.mdf". Null stays null and interpolates as nothing.
        /// </summary>
        private static string EscapeLiteral(string value)
        {
            return value?.Replace("'", "''");
        }
        /// <summary>
        /// Adds an Allow FullControl rule for the OWNER RIGHTS well-known SID and saves it, then
        /// does the same for two SQL Server service names: the default instance and the SQLEXPRESS
        /// named instance. Errors before the loop, such as a missing file, propagate to the caller.
        /// </summary>
        private void SetFileAccessPermissions(string filePath)
        {
            string[] targetServices = new string[]
            {
                "MSSQLSERVER", "MSSQL$SQLEXPRESS"
            };
            FileInfo fileInfo = new FileInfo(filePath);
            FileSecurity fileSecurity = fileInfo.GetAccessControl();
            fileSecurity.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.WinCreatorOwnerRightsSid, null), FileSystemRights.FullControl, InheritanceFlags.None, PropagationFlags.None, AccessControlType.Allow));
            fileInfo.SetAccessControl(fileSecurity);

            foreach (var service in targetServices)
            {
                try
                {
                    // A name with no matching account on this machine throws; the error is only
                    // logged and the next name is still tried.
                    fileSecurity.AddAccessRule(new FileSystemAccessRule(service, FileSystemRights.FullControl, InheritanceFlags.None, PropagationFlags.None, AccessControlType.Allow));
                    fileInfo.SetAccessControl(fileSecurity);
                }
                catch (Exception ex)
                {
                    Logger.LogWarning("Access control couldn't set: {Message} {Identity} > {FilePath}", ex.Message, service, filePath);
                }
            }
        }
        /// <summary>
        /// With UserName or Password empty, SMO's ServerConnection uses Windows authentication;
        /// otherwise it uses a SQL login. Only the generated string is used, and no connection is
        /// opened here.
        /// </summary>
        private string GetConnectionString(UsnRestoreOrder usnRestoreOrder)
        {
            ServerConnection serverConnection = null;
            if (string.IsNullOrEmpty(usnRestoreOrder.UserName) || string.IsNullOrEmpty(usnRestoreOrder.Password))
            {
                serverConnection = new ServerConnection(usnRestoreOrder.ServerAddress);
            }
            else
            {
                serverConnection = new ServerConnection(usnRestoreOrder.ServerAddress, usnRestoreOrder.UserName, usnRestoreOrder.Password);
            }
            return serverConnection.ConnectionString;
        }
        /// <summary>
        /// Clears only the order object; InProgressRestoreOrderId and InProgressRestoreOrderItem
        /// stay set for the progress getters.
        /// </summary>
        private void Reset()
        {
            InProgressRestoreOrder = null;
        }

        /// <summary>
        /// Gets the file's download operations, unless the caller passes them, picks a target
        /// directory, downloads each file there and returns a map from "mdf"/"ldf" to the local
        /// path. A null operation list returns an empty map without creating any directory.
        /// </summary>
        public async Task<Dictionary<string, string>> DownloadAsync(long fileId, int? version, string folderPath, bool useOriginalPath, bool useActualPath, IEnumerable<UsnFileDownloadOperation>? operations = null)
        {
            var downloadResult = new Dictionary<string, string>();

            var operationResult = operations ?? await _usnFileApiClient.GetDownloadFileOperationAsync(fileId, version?.ToString());

            if (operationResult == null)
            {
                return downloadResult;
            }

            // The original path is the folder of the first file of the master database on the
            // matching local instance, e.g. "D:\SqlData\master.mdf" gives "D:\SqlData". It is null
            // when the order has no ServerAddress or no instance matches.
            var originalPath = string.IsNullOrEmpty(InProgressRestoreOrder.ServerAddress) ? null : Path.GetDirectoryName(GetOriginalPath(InProgressRestoreOrder.ServerAddress));

            var actualPath = await GetActualPath(fileId);

            // Precedence: useActualPath wins, then useOriginalPath, then folderPath unless it is
            // blank. For example, with both flags false, a blank folderPath and an original path
            // of "D:\SqlData", files go to "D:\SqlData".
            string path = useActualPath ? actualPath : useOriginalPath ? originalPath : string.IsNullOrWhiteSpace(folderPath) ? originalPath : folderPath;

            // A null or empty choice, such as a missing actual path, falls back to folderPath. If
            // that is empty too, CreateDirectory throws.
            if (string.IsNullOrEmpty(path))
                path = folderPath;

            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }

            foreach (var operation in operationResult)
            {
                // Only the file name part of the operation's FileName is kept, e.g.
                // "X\Y\Sales.mdf" is written as path\Sales.mdf.
                string destination = Path.Join(path, Path.GetFileName(operation.FileName));

                // An existing file is only logged; this method neither deletes nor skips it.
                if(File.Exists(destination))
                {
                    Logger.LogDebug($"Path is exist. Path : {{Destination}}", destination);
                }

                Logger.LogDebug($"Download is inprogress. Destination is : {{Destination}}", destination);

                // A downloader is resolved per file from the services scope and given the
                // operation's uuid, part count and byte count to write, together with the
                // destination path.
                await Context.Services.ServiceScope.Resolve<IUsnBackupDownloader>().DownloadAsync(operation.Uuid, operation.TotalPartCount, destination, operation.BytesToWriteOnDisk, operation.FileName);

                string extension = "";

                // The key is picked by the extension of the destination file name. Files that map
                // to the same key, such as secondary data files, keep the last one.
                var fileExtension = Path.GetExtension(destination).ToLowerInvariant();
                if (fileExtension == ".mdf")
                {
                    extension = "mdf";
                } else if(fileExtension == ".ldf")
                {
                    extension = "ldf";
                }

                downloadResult[extension] = destination;

                Logger.LogDebug($"Download is done. Destination is : {{Destination}}", destination);
            }

            return downloadResult;
        }

        /// <summary>
        /// Requests the metadata download for the File record with this cloud id and writes it to
        /// folderPath as versionName plus the metadata extension, e.g. version name "Sales_42". A
        /// null version is sent as "0".
        /// </summary>
        public async Task<string?> DownloadMetaDataAsync(long fileId, int? version, string versionName, string folderPath)
        {
            var file = (await _fileRepository.QueryAsync(op => op.CloudId == fileId)).FirstOrDefault();

            var operation = await _usnFileApiClient.GetMetadataDownloadOperationAsync(file, (version ?? 0).ToString());

            var versionMetadataFilePath = Path.Join(folderPath, $"{versionName}{Utility.MetadataExtension}");

            // Deleted first, so that the stream download always writes a fresh file at the
            // expected path.
            if (File.Exists(versionMetadataFilePath))
            {
                Logger.LogDebug($"Version is exist. MetaDataPath : {{VersionMetadataFilePath}}", versionMetadataFilePath);
                File.Delete(versionMetadataFilePath);
            }

                Logger.LogDebug($"Operation is taken. Expected Meta Path is : {{VersionMetadataFilePath}}", versionMetadataFilePath);
            await _usnStreamApiClient.DownloadMetaDataAsync(operation.Uuid, versionMetadataFilePath);

            return versionMetadataFilePath;
        }

        /// <summary>
        /// Creates the order row, then one Waiting item row per request item, and adds the items to
        /// the order's in-memory list, which the restore methods search. MetaPath is set after the
        /// item row is created, so it is stored only when that item is next saved.
        /// </summary>
        private async Task<RestoreOrder> CreateRestoreOrder(UsnRestoreOrder usnRestoreOrder)
        {
            var restoreOrderData = new RestoreOrder
            {
                ServerAddress = usnRestoreOrder.ServerAddress,
                UserName = usnRestoreOrder.UserName,
                Password = usnRestoreOrder.Password,
                StartDate = DateTime.Now,
                Status = Domains.DatabaseBackup.Models.RestoreOrderStatus.InProgress,
                Type = usnRestoreOrder.Type
            };

            var created = await _restoreOrderRepository.CreateAsync(restoreOrderData);
            var restoreOrder = created;
            // The created order may come back without an item list, so one is made before items
            // are added.
            created.RestoreOrderItems ??= new List<RestoreOrderItem>();
            foreach (var usnItem in usnRestoreOrder.Items)
            {
                var restoreItemResult = await CreateRestoreOrderItem(restoreOrder.Id, usnItem.FileId, usnItem.FolderPath, usnItem.MdfPath, usnItem.GetLdfPath());
                restoreItemResult.MetaPath = usnItem.MetaPath;
                restoreOrder.RestoreOrderItems.Add(restoreItemResult);
            }
            return restoreOrder;
        }

        /// <summary>
        /// Saves the whole order object. The option set is the same for every order save, and item
        /// rows are saved separately through UpdateRestoreOrderItem.
        /// </summary>
        private async Task UpdateRestoreOrder()
        {
            await _restoreOrderRepository.UpdateAsync(InProgressRestoreOrder, options =>
            {
                options.SaveChanges = true;
                options.UpdateReferencedEntities = false;
                options.UseNewContextInstance = false;
                options.KeepConnectionAlive = false;
                options.TrackEntityState = false;
            });
        }

        /// <summary>
        /// StartDate records when the row was created, not when work on the item began.
        /// </summary>
        private async Task<RestoreOrderItem> CreateRestoreOrderItem(long restoreOrderId, long cloudFileId, string folderPath, string mdfPath, string ldfPath)
        {
            var restoreOrderItem = new RestoreOrderItem
            {
                RestoreOrderId = restoreOrderId,
                CloudFileId = cloudFileId,
                StartDate = DateTime.Now,
                Status = Domains.DatabaseBackup.Models.RestoreOrderStatus.Waiting,
                FolderPath = folderPath,
                MdfPath = mdfPath,
                LdfPath = ldfPath,
            };

            return await _restoreOrderItemRepository.CreateAsync(restoreOrderItem);
        }

        private async Task UpdateRestoreOrderItem()
        {
            await _restoreOrderItemRepository.UpdateAsync(InProgressRestoreOrderItem);
        }

        /// <summary>
        /// Reloads the last order by id, blocking on each call, and builds counts from the stored
        /// item statuses. For example, items with Success, Fail and Waiting give total 3 and one
        /// each of success, fail and waiting, with 0 in progress. DatabaseName comes from MdfPath,
        /// or else from one blocking cloud file lookup per item.
        /// </summary>
        public RestoreOrder GetInProgressRestoreOrder()
        {
            var restoreOrder = _restoreOrderRepository.GetAsync(InProgressRestoreOrderId).Result;
            if (restoreOrder != null)
            {
                restoreOrder.RestoreOrderItems = _restoreOrderItemRepository.QueryAsync(op => op.RestoreOrderId == restoreOrder.Id).Result.ToList();
                restoreOrder.TotalDbCount = restoreOrder.RestoreOrderItems.Count();
                restoreOrder.WaitingDbCount = restoreOrder.RestoreOrderItems.Count(op => op.Status == Domains.DatabaseBackup.Models.RestoreOrderStatus.Waiting);
                restoreOrder.InProgressDbCount = restoreOrder.RestoreOrderItems.Count(op => op.Status == Domains.DatabaseBackup.Models.RestoreOrderStatus.InProgress);
                restoreOrder.SuccessDbCount = restoreOrder.RestoreOrderItems.Count(op => op.Status == Domains.DatabaseBackup.Models.RestoreOrderStatus.Success);
                restoreOrder.FailDbCount = restoreOrder.RestoreOrderItems.Count(op => op.Status == Domains.DatabaseBackup.Models.RestoreOrderStatus.Fail);

                foreach (var restoreOrderRestoreOrderItem in restoreOrder.RestoreOrderItems)
                {
                    if (!string.IsNullOrEmpty(restoreOrderRestoreOrderItem.MdfPath))
                    {
                        restoreOrderRestoreOrderItem.DatabaseName = Path.GetFileNameWithoutExtension(restoreOrderRestoreOrderItem.MdfPath);

                    }
                    else
                    {
                        var result = _usnFileApiClient.GetAsync(restoreOrderRestoreOrderItem.CloudFileId).Result;
                        if (result != null)
                        {
                            restoreOrderRestoreOrderItem.DatabaseName = result.Name;
                        }
                    }
                }
            }

            return restoreOrder;
        }

        /// <summary>
        /// Returns null until some restore has picked an item; after that, it returns a fresh copy
        /// of the last picked item's row, even after the order has ended.
        /// </summary>
        public RestoreOrderItem GetInProgressRestoreOrderItem()
        {
            if (InProgressRestoreOrderItem is null)
            {
                return null;
            }
            return _restoreOrderItemRepository.GetAsync(InProgressRestoreOrderItem.Id).Result;
        }

        /// <summary>
        /// Counts matching rows in sys.databases with a parameter, so the name needs no quoting
        /// here; any count above zero means the database exists.
        /// </summary>
        private bool CheckDbExist(string connectionString, string databaseNameToCheck)
        {
            bool result = false;

            string query = "SELECT COUNT(*) FROM sys.databases WHERE name = @DatabaseName;";

            using var connection = new SqlConnection(connectionString);
            connection.Open();

            using var command = new SqlCommand(query, connection);
            command.Parameters.AddWithValue("@DatabaseName", databaseNameToCheck);

            int count = (int)command.ExecuteScalar();

            if (count > 0)
            {
                result = true;
            }

            return result;
        }

        /// <summary>
        /// Finds the local SQL instance that serverAddress refers to and returns the first file of
        /// its master database, or null. Aliases are ".", "localhost", the machine name and the
        /// address itself, plus a machine-name variant: "localhost\SQLEXPRESS" on machine PC1 adds
        /// "PC1\SQLEXPRESS". An address of four dotted numbers before "\INST" adds "PC1\INST".
        /// </summary>
        public string GetOriginalPath(string serverAddress)
        {
            var serverAddressAliasList = new[] { ".", "localhost", Environment.MachineName, serverAddress }.Distinct().ToList();

            // StartsWith here is case-sensitive, so only a lowercase "localhost" prefix gets the
            // machine-name alias.
            if (serverAddress.StartsWith("localhost"))
            {
                var alias = serverAddress.Replace("localhost", Environment.MachineName);
                serverAddressAliasList.Add(alias);
            }
            else if (ContainsIpAddress(serverAddress))
            {
                var ipAddress = GetIpAddress(serverAddress);
                var replaced = serverAddress.Replace(ipAddress, Environment.MachineName);
                serverAddressAliasList.Add(replaced);
            }

            string result = null;
            // Instance names are compared with each alias ignoring case, and only the entry for
            // the master database is accepted.
            var sqlInformation = StaticFunctions.GetSQLsInSystem().FirstOrDefault(op
                => serverAddressAliasList.Any(alias => alias.Equals(op.InstanceName.ToLowerInvariant(), StringComparison.InvariantCultureIgnoreCase))
                && op.DatabaseName == "master");

            if (sqlInformation != null && sqlInformation.RelatedFiles.Count > 0)
            {
                result = sqlInformation.RelatedFiles.FirstOrDefault();
            }

            return result;
        }
        /// <summary>
        /// Returns the backup's original directory, ending in one separator, or null when the id is
        /// 0, no backup record matches or the directory no longer exists on this machine.
        /// </summary>
        public async Task<string?> GetActualPath(long cloudFileId)
        {
            if(cloudFileId == 0)
            {
                return null;
            }
            var backupDatabaseItem = (await _databaseBackupItemRepository.QueryAsync(op => op.BackupFile.CloudId == cloudFileId)).FirstOrDefault();
            if(backupDatabaseItem == null)
            {
                return null;
            } 
            else if(!Directory.Exists(backupDatabaseItem.OriginalPath) )
            {
                return null;
            }
            else
            {
                // Trailing separators, including ';' but not the drive's ':', are removed and
                // exactly one directory separator is added back, e.g. "D:\Data\\" becomes "D:\Data\".
                var path = backupDatabaseItem.OriginalPath.Trim().TrimEnd(Path.PathSeparator,
                                          Path.DirectorySeparatorChar,
                                          Path.AltDirectorySeparatorChar);
                return $"{path}{Path.DirectorySeparatorChar}";
            }

        }

        public bool IsRestoreInProgress()
        {
            return InProgressRestoreOrder != null;
        }

        public bool ContainsIpAddress(string input)
        {
            string pattern = @"\b\d{1,3}\.\d{1,3}\.\d{1,3}\.\d{1,3}\b";
            return Regex.IsMatch(input, pattern);
        }

        /// <summary>
        /// Returns the first match, or an empty string when there is none; GetOriginalPath calls it
        /// only after ContainsIpAddress has returned true.
        /// </summary>
        public string GetIpAddress(string input)
        {
            string pattern = @"\b\d{1,3}\.\d{1,3}\.\d{1,3}\.\d{1,3}\b";
            Match match = Regex.Match(input, pattern); // Eşleşmeyi bul
            return match.Value; // Eşleşen IP adresini döndür
        }

        /// <summary>
        /// Replaces the server/database separator in DbName with "_" and appends "_" and the backup
        /// item id, e.g. DbName "Sales" with Id 42 gives "Sales_42".
        /// </summary>
        private string GetVersionName(DatabaseBackupItem databaseBackupItem)
        {
            return $"{databaseBackupItem.DbName.Replace(Utility.ServerDatabaseSeparator, "_")}_{databaseBackupItem.Id}";
        }
    }
}
