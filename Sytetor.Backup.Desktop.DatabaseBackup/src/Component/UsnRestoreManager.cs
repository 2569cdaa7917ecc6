/*
 * Restores SQL Server databases from USN backup orders by one of four paths, chosen by the order
 * type. The paths either attach mdf and ldf files already on disk, download cloud files and attach
 * them, or queue metadata with a SQLRestoreManager and submit its restore, from downloaded or
 * existing metadata. Each path validates, writes a RestoreOrder row with one RestoreOrderItem row
 * per requested item, then moves rows through InProgress, Done and Fail. The order and item in
 * progress live in instance properties that all methods share. Validate refuses a new order while
 * one is set, and Reset clears it. The public getters read those rows back by stored id for status
 * reporting.
 */
using Autofac;
using FirebirdSql.Data.FirebirdClient;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component.Utility;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Activity;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.File;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models.USN;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using Npgsql;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using USNBackup;
using Utility = USNBackup.Utility;
using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;

namespace Sytetor.Backup.Desktop.DatabaseBackup.Component
{
    public class UsnRestoreManager : ComponentBase<IDatabaseBackupContext>, IUsnRestoreManager
    {
        /// <summary>
        /// Injected API clients and repositories. Order and item rows go through the two restore
        /// repositories, while backup items and files are only queried to find paths and version
        /// names.
        /// </summary>
        private readonly IUsnFileApiClient _usnFileApiClient;
        private readonly IUsnStreamApiClient _usnStreamApiClient;
        private readonly IDataEntityRepository<DatabaseBackupItem, Int64> _databaseBackupItemRepository;
        private readonly IDataEntityRepository<RestoreOrder, Int64> _restoreOrderRepository;
        private readonly IDataEntityRepository<RestoreOrderItem, Int64> _restoreOrderItemRepository;
        private readonly IDataEntityRepository<File, Int64> _fileRepository;

        /// <summary>
        /// Non-null only while a restore runs. Validate and IsRestoreInProgress use it as the
        /// single-restore guard, UpdateRestoreOrder writes it, and DownloadAsync reads its
        /// ServerAddress, so it must be set before any of those calls.
        /// </summary>
        RestoreOrder InProgressRestoreOrder { get; set; }
        /// <summary>
        /// The item currently being processed. UpdateRestoreOrderItem writes this object, so it
        /// must be reassigned before each item's status changes. Reset does not clear it, so after
        /// a run it still refers to the last item touched.
        /// </summary>
        public RestoreOrderItem InProgressRestoreOrderItem { get; set; }
        /// <summary>
        /// Kept after Reset, so GetInProgressRestoreOrder can still read the most recent order once
        /// it has finished.
        /// </summary>
        private Int64 InProgressRestoreOrderId;
        /// <summary>
        /// Receives the lifetime scope for the base component together with the clients and
        /// repositories used by the restore paths. It does no work beyond storing them.
        /// </summary>
        public UsnRestoreManager(ILifetimeScope scope,
            IUsnFileApiClient usnFileApiClient,
            IUsnStreamApiClient usnStreamApiClient,
            IDataEntityRepository<RestoreOrder, Int64> restoreOrderRepository,
            IDataEntityRepository<RestoreOrderItem, Int64> restoreOrderItemRepository,
            IDataEntityRepository<DatabaseBackupItem, Int64> databaseBackupItemRepository,
            IDataEntityRepository<File, Int64> fileRepository) : base(scope)
        {
            _usnFileApiClient = usnFileApiClient;
            _usnStreamApiClient = usnStreamApiClient;
            _restoreOrderRepository = restoreOrderRepository;
            _restoreOrderItemRepository = restoreOrderItemRepository;
            _databaseBackupItemRepository = databaseBackupItemRepository;
            _fileRepository = fileRepository;
        }

        /// <summary>
        /// Dispatches on the order type. Each branch validates and creates its own order rows, and
        /// exceptions from a branch arrive as component exceptions.
        /// </summary>
        public async Task<bool> Restore(UsnRestoreOrder usnRestoreOrder)
        {
            switch (usnRestoreOrder.Type)
            {
                case UsnRestoreOrderType.Browse: return await BrowseRestore(usnRestoreOrder);
                case UsnRestoreOrderType.File: return await FileRestore(usnRestoreOrder);
                case UsnRestoreOrderType.VssFile: return await VssFileRestore(usnRestoreOrder);
                case UsnRestoreOrderType.VssBrowse: return await VssBrowseRestore(usnRestoreOrder);
                // An unknown type returns false without validating or writing any row.
                default: return false;
            }
        }

        /// <summary>
        /// Attaches mdf and ldf files that are already on the server. A failing item is recorded as
        /// Fail and the loop continues. The order row is written as Success after each item that
        /// succeeds; when no item succeeds, the order fails with the last item's error.
        /// </summary>
        private async Task<bool> BrowseRestore(UsnRestoreOrder usnRestoreOrder)
        {
            //check for validation
            Validate(usnRestoreOrder);

            // Validate runs outside this try, so a rejected order writes no rows and needs no
            // Reset.
            try
            {
                Logger.LogDebug("Validation Done For Browse Restore");

                //SqlConnection
                string connectionString = GetConnectionString(usnRestoreOrder);
                Logger.LogDebug("Connection string is : {ConnectionString}", connectionString.TrimPassword('*'));

                //Restore Order
                RestoreOrder restoreOrder = await CreateRestoreOrder(usnRestoreOrder);
                Logger.LogDebug("Restore object created. Object Id  : {Id}", restoreOrder.Id);

                // Shared state is set before the loop because UpdateRestoreOrder and DownloadAsync
                // read these properties rather than parameters.
                this.InProgressRestoreOrder = restoreOrder;
                this.InProgressRestoreOrderId = restoreOrder.Id;

                foreach (var restore in usnRestoreOrder.Items)
                {
                    Logger.LogDebug("Restore started for MDF Path : {MdfPath} , Overwrite  : {Overwrite} , LDFPath : {LdfPath}", restore.MdfPath, restore.Overwrite, restore.GetLdfPath());

                    try
                    {
                        // Rows are matched to requests by MdfPath. If two requests share an
                        // MdfPath, both resolve to the first row.
                        this.InProgressRestoreOrderItem = restoreOrder.RestoreOrderItems.FirstOrDefault(op => op.MdfPath == restore.MdfPath);
                        if (this.InProgressRestoreOrderItem == null)
                        {
                            Logger.LogError("RestoreOrderItem not found for MdfPath: {MdfPath}", restore.MdfPath);
                            continue;
                        }

                        //set restore order status as inprogress
                        this.InProgressRestoreOrderItem.Status = RestoreOrderStatus.InProgress;
                        await UpdateRestoreOrderItem();

                        // The database name is the mdf file name without its extension, so
                        // C:\Data\Sales.mdf attaches as Sales.
                        var dbName = Path.GetFileNameWithoutExtension(restore.MdfPath);
                        // Overwritten on every item, so the order row ends with the name of the
                        // last database attached.
                        this.InProgressRestoreOrder.DatabaseName = dbName;

                        Logger.LogDebug("Database Restore will start. Name is :{DatabaseName}", dbName);
                        this.InProgressRestoreOrderItem.Description = "InProgress..";

                        // Synchronous call that can block for up to the 7200-second command
                        // timeout set in RestoreDatabase.
                        this.RestoreDatabase(restore.MdfPath, restore.GetLdfPath(), dbName, connectionString, restore.Overwrite);

                        //SetOrder
                        this.InProgressRestoreOrderItem.Status = RestoreOrderStatus.Done;
                        this.InProgressRestoreOrderItem.EndDate = DateTime.Now;
                        this.InProgressRestoreOrderItem.Description = "Ok.";
                        await UpdateRestoreOrderItem();
                        Logger.LogDebug("Browse Restore is Done.");

                        // Setting Done here is what the check after the loop relies on: one
                        // successful item is enough for the order to succeed.
                        this.InProgressRestoreOrder.Status = RestoreOrderStatus.Done;
                        this.InProgressRestoreOrder.EndDate = DateTime.Now;
                        this.InProgressRestoreOrder.Description = "Ok.";
                        await UpdateRestoreOrder();
                    }
                    catch (Exception ex)
                    {
                        // The failure is recorded on the item and not rethrown, so the remaining
                        // items still get their turn.
                        if (this.InProgressRestoreOrderItem != null)
                        {
                            this.InProgressRestoreOrderItem.Status = RestoreOrderStatus.Fail;
                            this.InProgressRestoreOrderItem.Description = ex.Message;
                            this.InProgressRestoreOrderItem.EndDate = DateTime.Now;
                            await UpdateRestoreOrderItem();
                        }
                    }
                }

                // The order is still InProgress from CreateRestoreOrder when no item reached the
                // Done branch.
                if (this.InProgressRestoreOrder.Status != RestoreOrderStatus.Done)
                {
                    throw new Exception(this.InProgressRestoreOrderItem?.Description);
                }
            }
            catch (Exception ex)
            {
                // Reached for failures outside the per-item try, such as building the connection
                // string or creating the order rows, and when no item was attached.
                if (this.InProgressRestoreOrderItem != null)
                {
                    this.InProgressRestoreOrderItem.Status = RestoreOrderStatus.Fail;
                    this.InProgressRestoreOrderItem.EndDate = DateTime.Now;
                    this.InProgressRestoreOrderItem.Description = ex.Message;
                    await UpdateRestoreOrderItem();
                }

                if (this.InProgressRestoreOrder != null)
                {
                    this.InProgressRestoreOrder.Status = RestoreOrderStatus.Fail;
                    this.InProgressRestoreOrder.Description = ex.Message;
                    this.InProgressRestoreOrder.EndDate = DateTime.Now;
                    await UpdateRestoreOrder();
                }

                Reset();
                // Reset has already run, so a new order can be accepted even though this one
                // failed.
                throw Context.MessageFactory.CreateComponentException(this, ex.Message);
            }

            Reset();

            return true;
        }

        private async Task<bool> FileRestore(UsnRestoreOrder usnRestoreOrder)
        {
            Logger.LogDebug("Valdiation started");
            //check for validation
            Validate(usnRestoreOrder);

            try
            {
                Logger.LogDebug("Validation Done For File Restore");

                //SqlConnection
                string connectionString = GetConnectionString(usnRestoreOrder);
                // Only the log text is trimmed. The untrimmed string is what reaches
                // SqlConnection.
                Logger.LogDebug("Connection string is : {ConnectionString}", connectionString.TrimPassword('-'));

                //Restore Order
                RestoreOrder restoreOrder = await CreateRestoreOrder(usnRestoreOrder);
                Logger.LogDebug("Restore object created. Object Id  : {Id}", restoreOrder.Id);

                //set local values
                this.InProgressRestoreOrder = restoreOrder;
                this.InProgressRestoreOrderId = restoreOrder.Id;

                foreach (var restore in usnRestoreOrder.Items)
                {
                    Logger.LogDebug("Restore is started for File Id: {FileId}, Overwrite : {Overwrite}", restore.FileId, restore.Overwrite);

                    try
                    {
                        // File restores match rows by CloudFileId, which CreateRestoreOrderItem
                        // copied from each request's FileId.
                        this.InProgressRestoreOrderItem = this.InProgressRestoreOrder.RestoreOrderItems.FirstOrDefault(op => op.CloudFileId == restore.FileId);
                        if (this.InProgressRestoreOrderItem == null)
                        {
                            Logger.LogError("RestoreOrderItem not found for FileId: {FileId}", restore.FileId);
                            continue;
                        }

                        this.InProgressRestoreOrderItem.Status = RestoreOrderStatus.InProgress;
                        await UpdateRestoreOrderItem();

                        //DOWNLOAD
                        Logger.LogDebug("Restore files is downloading...");
                        // Downloads every file of the requested version into the folder chosen by
                        // the path flags. It returns a map whose "mdf" and "ldf" keys hold the
                        // saved paths.
                        var downloadResult = await DownloadAsync(restore.FileId, restore.Version, restore.FolderPath, restore.UseOriginalPath, restore.UseActualPath);
                        if (!downloadResult.Any())
                        {
                            Logger.LogDebug("No Operation found to download for cloud file with id {FileId}", restore.FileId);
                            // The item is skipped with its row left at InProgress, and the order
                            // can still finish as Done.
                            continue;
                        }

                        Logger.LogDebug("Restore files is done");

                        // A key that was not downloaded leaves its path null, and that is passed
                        // to RestoreDatabase as is.
                        downloadResult.TryGetValue("mdf", out string mdfPath);
                        downloadResult.TryGetValue("ldf", out string ldfPath);
                        var dbName = Path.GetFileNameWithoutExtension(mdfPath);
                        RestoreDatabase(mdfPath, ldfPath, dbName, connectionString, restore.Overwrite);

                        Logger.LogDebug("File Restore is Done.");

                        // The real downloaded paths replace the paths stored at creation, which
                        // are empty for cloud file requests.
                        this.InProgressRestoreOrderItem.LdfPath = ldfPath;
                        this.InProgressRestoreOrderItem.MdfPath = mdfPath;
                        this.InProgressRestoreOrderItem.Status = RestoreOrderStatus.Done;
                        this.InProgressRestoreOrderItem.EndDate = DateTime.Now;
                        this.InProgressRestoreOrderItem.Description = "Ok.";
                        await UpdateRestoreOrderItem();
                    }
                    catch (Exception ex)
                    {
                        if (this.InProgressRestoreOrderItem != null)
                        {
                            this.InProgressRestoreOrderItem.Status = RestoreOrderStatus.Fail;
                            this.InProgressRestoreOrderItem.Description = ex.Message;
                            this.InProgressRestoreOrderItem.EndDate = DateTime.Now;
                            await UpdateRestoreOrderItem();
                        }
                        // Rethrowing stops the loop, so the first failing item fails the whole
                        // order and later items stay Waiting.
                        throw;
                    }
                }

                // Reached only when every item either succeeded or was skipped.
                this.InProgressRestoreOrder.Status = RestoreOrderStatus.Done;
                this.InProgressRestoreOrder.Description = "Ok.";
                this.InProgressRestoreOrder.EndDate = DateTime.Now;
                await UpdateRestoreOrder();

                Reset();

                return true;
            }
            catch (Exception ex)
            {
                // The item row was already marked by the inner catch, so only the order is updated
                // here.
                if (this.InProgressRestoreOrder != null)
                {
                    this.InProgressRestoreOrder.Status = RestoreOrderStatus.Fail;
                    this.InProgressRestoreOrder.Description = ex.Message;
                    this.InProgressRestoreOrder.EndDate = DateTime.Now;
                    await UpdateRestoreOrder();
                }

                Reset();

                Logger.LogError(ex, "USN restore failed!");
                throw Context.MessageFactory.CreateComponentException(this, ex.Message);
            }
        }

        private async Task<bool> VssFileRestore(UsnRestoreOrder usnRestoreOrder)
        {
            Logger.LogDebug("Valdiation started");
            //check for validation
            Validate(usnRestoreOrder);

            Logger.LogDebug("Sql restore manager created");
            // Created before the try so that the catch can call FreeObject on it.
            var restoreManager = new SQLRestoreManager();

            try
            {
                //create restore order
                RestoreOrder restoreOrder = await CreateRestoreOrder(usnRestoreOrder);
                Logger.LogDebug("Restore object created. Object Id  : {Id}", restoreOrder.Id);

                this.InProgressRestoreOrder = restoreOrder;
                this.InProgressRestoreOrderId = restoreOrder.Id;

                // ErrorEnum is checked right after construction. Any value other than NONE throws
                // from the else branch, after the order rows have already been created.
                if (restoreManager.ErrorEnum == ALNEMEX_VSS_SQL_RESTORE_ERROR.NONE)
                {
                    // First phase: for each item, download its version metadata and queue it with
                    // a rename map. Nothing is downloaded or restored until SubmitRestore.
                    foreach (var restore in usnRestoreOrder.Items)
                    {
                        Logger.LogDebug("Vss Restore is started for File Id: {FileId}", restore.FileId);

                        try
                        {
                            this.InProgressRestoreOrderItem = this.InProgressRestoreOrder.RestoreOrderItems.FirstOrDefault(op => op.CloudFileId == restore.FileId);
                            if (this.InProgressRestoreOrderItem == null)
                            {
                                Logger.LogError("RestoreOrderItem not found for FileId: {FileId}", restore.FileId);
                                continue;
                            }

                            this.InProgressRestoreOrderItem.Status = RestoreOrderStatus.InProgress;
                            await UpdateRestoreOrderItem();

                            //download versions
                            Logger.LogDebug("Metadata is dowloading....");
                            // Finds the backup item for this cloud file. GetVersionName
                            // dereferences it, so a missing row throws and fails the order.
                            var databaseBackupItem = (await _databaseBackupItemRepository.QueryAsync(op => op.BackupFile.CloudId == restore.FileId)).FirstOrDefault();
                            // The version name is the backup item's DbName with each
                            // ServerDatabaseSeparator replaced by "_", followed by "_" and its Id,
                            // so Id 42 ends in "_42".
                            string versionName = GetVersionName(databaseBackupItem);
                            string versionMetaFilePath = await DownloadMetaDataAsync(restore.FileId, restore.Version, versionName, restore.FolderPath);
                            Logger.LogDebug("Metadata is downloaded");

                            //enqueue specific version to restore
                            var operationResult = await _usnFileApiClient.GetDownloadFileOperationAsync(restore.FileId, restore.Version?.ToString());
                            string actualPath = await GetActualPath(restore.FileId);
                            // This choice ignores UseOriginalPath. When UseActualPath is set and
                            // the backup item's folder no longer exists, actualPath is null and
                            // that null goes into the map.
                            string path = restore.UseActualPath ? actualPath : restore.FolderPath;
                            // Each file name in the version is mapped to the same target folder.
                            var renameMap = operationResult.Select(op => new USNBackup.SQLRestoreNameMap(op.FileName, path)).ToList();
                            var queueResult = restoreManager.QueueWithRename(versionMetaFilePath, renameMap);
                            restore.Operation = operationResult;
                            // MetaPath is stored on the request item because the second phase
                            // reads the instance and database names from it.
                            restore.MetaPath = versionMetaFilePath;
                            Logger.LogDebug("Queue is created for {VersionName}. Result is :{Result}", versionName, queueResult);

                        }
                        catch (Exception ex)
                        {
                            if (this.InProgressRestoreOrderItem != null)
                            {
                                this.InProgressRestoreOrderItem.Status = RestoreOrderStatus.Fail;
                                this.InProgressRestoreOrderItem.Description = ex.Message;
                                this.InProgressRestoreOrderItem.EndDate = DateTime.Now;
                                await UpdateRestoreOrderItem();
                            }
                            // Rethrowing means one failing item aborts the order before
                            // SubmitRestore is ever called.
                            throw;
                        }
                    }
                    Logger.LogDebug("Manager is submitting restore");
                    if (restoreManager.SubmitRestore())
                    {
                        Logger.LogDebug("Manager is submitted restore");

                        // Second phase: after submission, download the data files for each item
                        // and report the outcome to the manager per database.
                        foreach (var restore in usnRestoreOrder.Items)
                        {
                            this.InProgressRestoreOrderItem = this.InProgressRestoreOrder.RestoreOrderItems.FirstOrDefault(op => op.CloudFileId == restore.FileId);
                            if (this.InProgressRestoreOrderItem == null)
                            {
                                Logger.LogError("RestoreOrderItem not found for FileId: {FileId} during download phase", restore.FileId);
                                continue;
                            }

                            this.InProgressRestoreOrderItem.Status = RestoreOrderStatus.InProgress;
                            await UpdateRestoreOrderItem();

                            //DOWNLOAD
                            Logger.LogDebug("Restore files is downloading...");
                            // Unlike the first phase, this call also honours UseOriginalPath and
                            // falls back to FolderPath, so the folder can differ from the one
                            // given in the rename map.
                            var downloadResult = await DownloadAsync(restore.FileId, restore.Version, restore.FolderPath, restore.UseOriginalPath, restore.UseActualPath);
                            // Instance and database names for reporting are read from the metadata
                            // file downloaded in the first phase, whose path is in restore.MetaPath.
                            var version = Utility.GetSQLVersion(restore.MetaPath);

                            if (!downloadResult.Any())
                            {
                                Logger.LogDebug("No Operation found to download for cloud file with id {FileId}", restore.FileId);
                                // The failure is reported to the manager, but the item row stays
                                // InProgress and the order can still end as Done.
                                restoreManager.ReportAsFailed(version.InstanceName, version.DatabaseName);
                                continue;
                            }

                            // Reported as succeeded as soon as anything was downloaded, without
                            // checking that both an mdf and an ldf are present.
                            restoreManager.ReportAsSucceeded(version.InstanceName, version.DatabaseName);
                            //MDF FILE
                            downloadResult.TryGetValue("mdf", out string mdfPath);
                            downloadResult.TryGetValue("ldf", out string ldfPath);
                            this.InProgressRestoreOrderItem.LdfPath = ldfPath;
                            this.InProgressRestoreOrderItem.MdfPath = mdfPath;
                            this.InProgressRestoreOrderItem.Status = RestoreOrderStatus.Done;
                            this.InProgressRestoreOrderItem.EndDate = DateTime.Now;
                            this.InProgressRestoreOrderItem.Description = "Ok.";
                            await UpdateRestoreOrderItem();
                        }

                        //post operation
                        PostOperationOrThrow(restoreManager);
                    }
                    else
                    {
                        throw new Exception($"SubmitRestore failed! Enum {restoreManager.ErrorEnum}, description {restoreManager.ErrorDescription}");
                    }
                    this.InProgressRestoreOrder.Status = RestoreOrderStatus.Done;
                    this.InProgressRestoreOrder.Description = "Ok.";
                    this.InProgressRestoreOrder.EndDate = DateTime.Now;
                    await UpdateRestoreOrder();
                    Reset();
                    return true;
                }
                else
                {
                    throw new Exception($"SQLRestoreManager had error, enum {restoreManager.ErrorEnum}, description {restoreManager.ErrorDescription}");
                }
            }
            catch (Exception ex)
            {
                if (this.InProgressRestoreOrder != null)
                {
                    this.InProgressRestoreOrder.Status = RestoreOrderStatus.Fail;
                    this.InProgressRestoreOrder.Description = ex.Message;
                    this.InProgressRestoreOrder.EndDate = DateTime.Now;
                    await UpdateRestoreOrder();
                }

                Reset();

                Logger.LogError(ex, "USN restore failed!");
                // Frees the manager on every failure path. On success PostOperationOrThrow has
                // already freed it.
                restoreManager.FreeObject();
                throw Context.MessageFactory.CreateComponentException(this, ex.Message);
            }
        }

        /// <summary>
        /// Queues metadata files that are already on disk, with no download, then submits and
        /// reports the database of each queued item as succeeded.
        /// </summary>
        private async Task<bool> VssBrowseRestore(UsnRestoreOrder usnRestoreOrder)
        {
            //check for validation
            Validate(usnRestoreOrder);

            Logger.LogDebug("Sql restore manager created");
            var restoreManager = new SQLRestoreManager();

            try
            {
                Logger.LogDebug("Validation Done For Browse Restore");

                //Restore Order
                RestoreOrder restoreOrder = await CreateRestoreOrder(usnRestoreOrder);
                Logger.LogDebug("Restore object created. Object Id  : {Id}", restoreOrder.Id);

                //set local variables
                this.InProgressRestoreOrder = restoreOrder;
                this.InProgressRestoreOrderId = restoreOrder.Id;

                foreach (var restore in usnRestoreOrder.Items)
                {
                    Logger.LogDebug("Restore started for MDF Path : MetaData: {MetaPath}", restore.MetaPath);

                    try
                    {
                        // Items are matched by MetaPath, which Validate requires for VssBrowse.
                        this.InProgressRestoreOrderItem = restoreOrder.RestoreOrderItems.FirstOrDefault(op => op.MetaPath == restore.MetaPath);
                        if (this.InProgressRestoreOrderItem == null)
                        {
                            Logger.LogError("RestoreOrderItem not found for MetaPath: {MetaPath}", restore.MetaPath);
                            continue;
                        }

                        //set restore order status as inprogress
                        this.InProgressRestoreOrderItem.Status = RestoreOrderStatus.InProgress;
                        await UpdateRestoreOrderItem();
                        // Queues the metadata file with no rename map, unlike QueueWithRename in
                        // VssFileRestore.
                        restoreManager.QueueInPlace(restore.MetaPath);
                        await UpdateRestoreOrder();
                    }
                    catch (Exception ex)
                    {
                        // Queue failures are recorded per item and not rethrown, so SubmitRestore
                        // runs even when every item failed.
                        if (this.InProgressRestoreOrderItem != null)
                        {
                            this.InProgressRestoreOrderItem.Status = RestoreOrderStatus.Fail;
                            this.InProgressRestoreOrderItem.Description = ex.Message;
                            this.InProgressRestoreOrderItem.EndDate = DateTime.Now;
                            await UpdateRestoreOrderItem();
                        }
                    }
                }
                if (restoreManager.SubmitRestore())
                {
                    foreach (var restore in usnRestoreOrder.Items)
                    {
                        this.InProgressRestoreOrderItem = restoreOrder.RestoreOrderItems.FirstOrDefault(op => op.MetaPath == restore.MetaPath);
                        // Items that were not queued are not reported.
                        if (this.InProgressRestoreOrderItem == null || this.InProgressRestoreOrderItem.Status == RestoreOrderStatus.Fail)
                        {
                            continue;
                        }
                        // The instance and database names reported to the manager are read from
                        // the metadata file itself.
                        var version = Utility.GetSQLVersion(restore.MetaPath);
                        restoreManager.ReportAsSucceeded(version.InstanceName, version.DatabaseName);
                        this.InProgressRestoreOrderItem.Status = RestoreOrderStatus.Done;
                        this.InProgressRestoreOrderItem.EndDate = DateTime.Now;
                        this.InProgressRestoreOrderItem.Description = "Ok.";
                        await UpdateRestoreOrderItem();
                    }
                    PostOperationOrThrow(restoreManager);
                }
                else
                {
                    throw new Exception($"SubmitRestore failed! Enum {restoreManager.ErrorEnum}, description {restoreManager.ErrorDescription}");
                }

                //SetOrder
                this.InProgressRestoreOrder.Status = RestoreOrderStatus.Done;
                this.InProgressRestoreOrder.EndDate = DateTime.Now;
                this.InProgressRestoreOrder.Description = "Ok.";
                await UpdateRestoreOrder();

                Reset();
            }
            catch (Exception ex)
            {
                // This marks whichever item was assigned last. After a PostOperation failure, that
                // is the last item already written as Done.
                if (this.InProgressRestoreOrderItem != null)
                {
                    this.InProgressRestoreOrderItem.Status = RestoreOrderStatus.Fail;
                    this.InProgressRestoreOrderItem.EndDate = DateTime.Now;
                    this.InProgressRestoreOrderItem.Description = ex.Message;
                    await UpdateRestoreOrderItem();
                }

                if (this.InProgressRestoreOrder != null)
                {
                    this.InProgressRestoreOrder.Status = RestoreOrderStatus.Fail;
                    this.InProgressRestoreOrder.Description = ex.Message;
                    this.InProgressRestoreOrder.EndDate = DateTime.Now;
                    await UpdateRestoreOrder();
                }

                Reset();
                restoreManager.FreeObject();
                throw Context.MessageFactory.CreateComponentException(this, ex.Message);
            }

            Reset();

            return true;
        }

        private void Validate(UsnRestoreOrder usnRestoreOrder)
        {
            // Only one restore may run per instance at a time. The flag is cleared by Reset at the
            // end of every path that got past validation.
            if (this.InProgressRestoreOrder != null)
            {
                throw Context.MessageFactory.CreateComponentException(this, $"There is a In Progress Restore. Wait Until end");
            }

            // Only the Browse and File paths build a SQL connection string, so the VSS types may
            // omit the server address.
            if (usnRestoreOrder.Type == UsnRestoreOrderType.Browse || usnRestoreOrder.Type == UsnRestoreOrderType.File)
            {
                if (string.IsNullOrEmpty(usnRestoreOrder.ServerAddress))
                {
                    throw Context.MessageFactory.CreateComponentException(this, $"ServerAddress Path cannot be empty.");
                }
            }


            // Browse needs a non-empty item list, and both files of every item must already exist
            // on this machine, because they are attached in place.
            if (usnRestoreOrder.Type == UsnRestoreOrderType.Browse)
            {
                if (usnRestoreOrder.Items == null || usnRestoreOrder.Items.Count == 0)
                {
                    throw Context.MessageFactory.CreateComponentException(this, "UsnItemsNull");
                }

                foreach (var item in usnRestoreOrder.Items)
                {
                    if (string.IsNullOrEmpty(item.MdfPath))
                    {
                        throw Context.MessageFactory.CreateComponentException(this, $"MDF Path cannot be empty.");
                    }
                    var ldfPath = item.GetLdfPath();
                    if (string.IsNullOrEmpty(ldfPath))
                    {
                        throw Context.MessageFactory.CreateComponentException(this, $"LDF Path cannot be empty.");
                    }

                    if (!System.IO.File.Exists(item.MdfPath))
                    {
                        throw Context.MessageFactory.CreateComponentException(this, $"MDF Path couldnt found.");
                    }

                    if (!System.IO.File.Exists(ldfPath))
                    {
                        throw Context.MessageFactory.CreateComponentException(this, $"LDF Path couldnt found.");
                    }
                }
            }

            else if (usnRestoreOrder.Type == UsnRestoreOrderType.VssBrowse)
            {
                // VssBrowse needs a metadata path on every item. File and VssFile items get no
                // per-item checks here.
                foreach (var item in usnRestoreOrder.Items)
                {
                    if (string.IsNullOrEmpty(item.MetaPath))
                    {
                        throw Context.MessageFactory.CreateComponentException(this, $"Metadata Path cannot be empty.");
                    }
                }
            }

        }

        /// <summary>
        /// Attaches the two files as dbName, or repoints an existing database at them when overwite
        /// is set and a database of that name already exists.
        /// </summary>
        private void RestoreDatabase(string mdfPath, string ldfPath, string dbName, string connectionString, bool overwite)
        {
            string restoreSql = "";

            // Access is granted before the SQL statement so the server's service account can open
            // the files.
            SetFileAccessPermissions(mdfPath);
            SetFileAccessPermissions(ldfPath);

            // Identifiers are bracket-quoted with "]" doubled, so a]b becomes [a]]b].
            string quotedDbName = QuoteIdentifier(dbName);
            // String literals have single quotes doubled, so O'Brien becomes O''Brien. A null
            // value stays null and interpolates as an empty string.
            string dbNameLiteral = EscapeLiteral(dbName);
            string mdfLiteral = EscapeLiteral(mdfPath);
            string ldfLiteral = EscapeLiteral(ldfPath);

            // CheckDbExist is only called when overwite is true, which saves a round trip
            // otherwise.
            if (overwite && this.CheckDbExist(connectionString, dbName))
            {
                // Assumes the logical file names are dbName and dbName_log, so for Sales they are
                // 'Sales' and 'Sales_log'. SQL Server uses a changed FILENAME the next time the
                // database starts.
                restoreSql = $"ALTER DATABASE {quotedDbName} MODIFY FILE (NAME = '{dbNameLiteral}', FILENAME = '{mdfLiteral}'); ALTER DATABASE {quotedDbName} MODIFY FILE (NAME = '{dbNameLiteral}_log', FILENAME = '{ldfLiteral}');";
            }
            else
            {
                // Without overwrite, CREATE DATABASE fails when a database of that name already
                // exists, and the error reaches the caller's catch.
                restoreSql = $"CREATE DATABASE {quotedDbName} \r\n" +
                    $"                        ON (FILENAME = '{mdfLiteral}'), \r\n" +
                    $"                        (FILENAME = '{ldfLiteral}') \r\n" +
                    $"                        FOR ATTACH; ";
            }

            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                connection.Open();
                using (SqlCommand restoreCommand = new SqlCommand(restoreSql, connection))
                {
                    restoreCommand.CommandType = System.Data.CommandType.Text;
                    // 7200 seconds is two hours for the attach or alter to finish.
                    restoreCommand.CommandTimeout = 7200; //7200sn
                    restoreCommand.ExecuteNonQuery();
                }
            }

        }

        /// <summary>
        /// A null value quotes to [].
        /// </summary>
        private static string QuoteIdentifier(string value)
        {
            return "[" + (value ?? string.Empty).Replace("]", "]]") + "]";
        }

        private static string EscapeLiteral(string value)
        {
            return value?.Replace("'", "''");
        }

        /// <summary>
        /// Adds a FullControl rule for the OWNER RIGHTS well-known SID, then one rule per listed
        /// service account name. Each change is written back to the file right away.
        /// </summary>
        private void SetFileAccessPermissions(String filePath)
        {
            string[] users = new string[] { @"MSSQLSERVER", @"MSSQL$SQLEXPRESS" };

            System.IO.FileInfo fileInfo = new System.IO.FileInfo(filePath);
            FileSecurity fileSecurity = fileInfo.GetAccessControl();
            // This rule is outside the try, so a failure here propagates to the caller and stops
            // the restore of that item.
            fileSecurity.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.WinCreatorOwnerRightsSid, null), FileSystemRights.FullControl, InheritanceFlags.None, PropagationFlags.None, AccessControlType.Allow));
            fileInfo.SetAccessControl(fileSecurity);

            foreach (var identity in users)
            {
                try
                {
                    // fileSecurity accumulates rules, so each SetAccessControl writes every rule
                    // added so far. An account that cannot be applied, such as an instance not
                    // installed here, only logs a warning.
                    fileSecurity.AddAccessRule(new FileSystemAccessRule(identity, FileSystemRights.FullControl, InheritanceFlags.None, PropagationFlags.None, AccessControlType.Allow));
                    fileInfo.SetAccessControl(fileSecurity);
                }
                catch (Exception ex)
                {
                    this.Logger.LogWarning("Access control couldn't set: {Message} {Identity} > {FilePath}", ex.Message, identity, filePath);
                }
            }
        }

        /// <summary>
        /// Uses integrated authentication unless both user name and password are given, in which
        /// case it uses SQL authentication through SMO's ServerConnection.
        /// </summary>
        private string GetConnectionString(UsnRestoreOrder usnRestoreOrder)
        {
            ServerConnection server = null;
            if (string.IsNullOrEmpty(usnRestoreOrder.UserName) || string.IsNullOrEmpty(usnRestoreOrder.Password))
            {
                server = new ServerConnection(usnRestoreOrder.ServerAddress);
            }
            else
            {
                server = new ServerConnection(usnRestoreOrder.ServerAddress, usnRestoreOrder.UserName, usnRestoreOrder.Password);
            }

            return server.ConnectionString;
        }

        /// <summary>
        /// Clears only the order. The item and the id stay set so the getters can still report on
        /// the finished run.
        /// </summary>
        private void Reset()
        {
            this.InProgressRestoreOrder = null;
        }

        /// <summary>
        /// Frees the manager only when PostOperation succeeds. Otherwise the throwing caller's
        /// catch frees it.
        /// </summary>
        private static void PostOperationOrThrow(SQLRestoreManager restoreManager)
        {
            if (!restoreManager.PostOperation())
            {
                throw new Exception($"PostOperation failed! Enum {restoreManager.ErrorEnum}, description {restoreManager.ErrorDescription}");
            }

            restoreManager.FreeObject();
        }

        /// <summary>
        /// Uses the given operations or fetches them for the version, where a null version sends a
        /// null string. It downloads each file into one folder and returns the "mdf" and "ldf" keys
        /// mapped to the saved paths.
        /// </summary>
        public async Task<Dictionary<string, string>> DownloadAsync(long fileId, int? version, string folderPath, bool useOriginalPath, bool useActualPath, IEnumerable<UsnFileDownloadOperation>? operations = default)
        {
            Dictionary<string, string> returnValue = new Dictionary<string, string>();

            var operationResult = operations ?? await _usnFileApiClient.GetDownloadFileOperationAsync(fileId, version?.ToString());
            if (operationResult == null)
            {
                // No operations gives an empty map, which callers treat as nothing to restore.
                return returnValue;
            }

            // This reads InProgressRestoreOrder, so the caller must set it first. Without a server
            // address there is no original path.
            string originalPath = string.IsNullOrEmpty(InProgressRestoreOrder.ServerAddress) ? null : Path.GetDirectoryName(GetOriginalPath(InProgressRestoreOrder.ServerAddress));
            string actualPath = await GetActualPath(fileId);
            // UseActualPath wins, then UseOriginalPath, then a non-blank folderPath, else the
            // original path. For example, UseActualPath with a missing backup folder yields null.
            string path = useActualPath ? actualPath : useOriginalPath ? originalPath :
                          string.IsNullOrWhiteSpace(folderPath) ? originalPath : folderPath;
            if (string.IsNullOrEmpty(path))
            {
                // Any empty choice falls back to folderPath. If that is empty too, CreateDirectory
                // below throws.
                path = folderPath;
            }
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }

            foreach (var operation in operationResult)
            {
                // Only the file name part of the operation's name is kept, so every file lands
                // directly in path.
                string destination = System.IO.Path.Join(path, Path.GetFileName(operation.FileName));
                if (System.IO.File.Exists(destination))
                {
                    // An existing file is only logged. The destination is passed to the downloader
                    // as is.
                    this.Logger.LogDebug("Path is exist. Path : {Destination}", destination);
                }

                Logger.LogDebug("Download is inprogress. Destination is : {Destination}", destination);
                // The downloader is resolved from the service scope for each operation. It
                // receives the part count and byte count from the operation.
                await this.Context.Services.ServiceScope.Resolve<IUsnBackupDownloader>().DownloadAsync(operation.Uuid, operation.TotalPartCount, destination, operation.BytesToWriteOnDisk, operation.FileName);

                // Any other extension, such as .ndf, lands under the empty key. That still makes
                // the map non-empty for the callers' Any check.
                string resultKey = "";
                // Files are classified by the extension of the destination file name.
                string extension = Path.GetExtension(destination).ToLowerInvariant();
                if (extension == ".mdf")
                {
                    resultKey = "mdf";
                }
                else if (extension == ".ldf")
                {
                    resultKey = "ldf";
                }
                // Files that map to the same key, such as secondary data files, keep the last one.
                returnValue[resultKey] = destination;
                Logger.LogDebug("Download is done. Destination is : {Destination}", destination);
            }

            return returnValue;
        }

        /// <summary>
        /// Looks up the file row by cloud id, asks for its metadata download operation, and writes
        /// the stream to folderPath joined with versionName plus the metadata extension. A null
        /// version is requested as "0".
        /// </summary>
        public async Task<string> DownloadMetaDataAsync(long fileId, int? version, string versionName, string folderPath)
        {
            var currentFile = (await _fileRepository.QueryAsync(op => op.CloudId == fileId)).FirstOrDefault();

            var downloadOperation = await _usnFileApiClient.GetMetadataDownloadOperationAsync(currentFile, (version ?? 0).ToString());

            string versionMetadataFilePath = System.IO.Path.Join(folderPath, versionName + Utility.MetadataExtension);
            if (System.IO.File.Exists(versionMetadataFilePath))
            {
                //File already exists so delete it
                Logger.LogDebug("Version is exist. MetaDataPath : {VersionMetadataFilePath}", versionMetadataFilePath);
                // A stale file from an earlier run is deleted so the stream writes a fresh copy.
                System.IO.File.Delete(versionMetadataFilePath);
            }
            Logger.LogDebug("Operation is taken. Expected Meta Path is : {VersionMetadataFilePath}", versionMetadataFilePath);
            await _usnStreamApiClient.DownloadMetaDataAsync(downloadOperation.Uuid, versionMetadataFilePath);

            return versionMetadataFilePath;
        }

        /// <summary>
        /// Creates the order row first so its Id exists, then one item row per request in request
        /// order. The items are attached to the in-memory order that the restore loops search.
        /// </summary>
        private async Task<RestoreOrder> CreateRestoreOrder(UsnRestoreOrder usnRestoreOrder)
        {
            var restoreOrder = new RestoreOrder
            {
                ServerAddress = usnRestoreOrder.ServerAddress,
                UserName = usnRestoreOrder.UserName,
                Password = usnRestoreOrder.Password,
                StartDate = DateTime.Now,
                Status = RestoreOrderStatus.InProgress,
                Type = usnRestoreOrder.Type
            };

            // Credentials from the request are stored on the order row along with the server
            // address.
            restoreOrder = await _restoreOrderRepository.CreateAsync(restoreOrder);

            //Create RestoreItemOrder
            if (restoreOrder.RestoreOrderItems == null)
            {
                // Guards against the repository returning the entity without an item collection.
                restoreOrder.RestoreOrderItems = new List<RestoreOrderItem>();
            }
            foreach (var file in usnRestoreOrder.Items)
            {
                var restoreOrderItem = await CreateRestoreOrderItem(restoreOrder.Id, file.FileId, file.FolderPath, file.MdfPath, file.GetLdfPath());
                // MetaPath is set after the row is created, so it is stored only when
                // UpdateRestoreOrderItem later writes this item. The in-memory match in
                // VssBrowseRestore sees it immediately.
                restoreOrderItem.MetaPath = file.MetaPath;
                restoreOrder.RestoreOrderItems.Add(restoreOrderItem);
            }

            return restoreOrder;
        }

        private async Task UpdateRestoreOrder()
        {
            // Writes only the order row. Referenced items are not updated, so item changes need
            // their own UpdateRestoreOrderItem call.
            await _restoreOrderRepository.UpdateAsync(this.InProgressRestoreOrder, options =>
            {
                options.SaveChanges = true;
                options.UpdateReferencedEntities = false;
                options.UseNewContextInstance = false;
                options.KeepConnectionAlive = false;
                options.TrackEntityState = false;
            });
        }

        /// <summary>
        /// Every item starts as Waiting. Paths are whatever the request carried, possibly empty for
        /// cloud file requests.
        /// </summary>
        private async Task<RestoreOrderItem> CreateRestoreOrderItem(long restoreOrderId, long cloudFileId, string folderPath, string mdfPath, string ldfPath)
        {
            var restoreOrderItem = new RestoreOrderItem
            {
                RestoreOrderId = restoreOrderId,
                CloudFileId = cloudFileId,
                StartDate = DateTime.Now,
                Status = RestoreOrderStatus.Waiting,
                FolderPath = folderPath,
                MdfPath = mdfPath,
                LdfPath = ldfPath
            };
            return await _restoreOrderItemRepository.CreateAsync(restoreOrderItem);
        }
        private async Task UpdateRestoreOrderItem()
        {
            // Skipped rows leave no current item. Logging and returning lets catch blocks call
            // this without another check.
            if (this.InProgressRestoreOrderItem == null)
            {
                Logger.LogError("Cannot update RestoreOrderItem: InProgressRestoreOrderItem is null");
                return;
            }
            await _restoreOrderItemRepository.UpdateAsync(this.InProgressRestoreOrderItem, options =>
            {
                options.SaveChanges = true;
                options.UpdateReferencedEntities = false;
                options.UseNewContextInstance = false;
                options.KeepConnectionAlive = false;
                options.TrackEntityState = false;
            });
        }

        /// <summary>
        /// Blocks on the async repository calls. It reads by the stored id, so it returns the most
        /// recent order even after Reset, and recounts statuses from the stored item rows.
        /// </summary>
        public RestoreOrder? GetInProgressRestoreOrder()
        {
            var restoreOrder = this._restoreOrderRepository.GetAsync(this.InProgressRestoreOrderId).Result;
            if (restoreOrder != null)
            {
                restoreOrder.RestoreOrderItems = this._restoreOrderItemRepository.QueryAsync(op => op.RestoreOrderId == restoreOrder.Id).Result.ToList();
                // For example, items Done, Fail and Waiting give Total 3, Success 1, Fail 1,
                // Waiting 1 and InProgress 0.
                restoreOrder.TotalDbCount = restoreOrder.RestoreOrderItems.Count;
                restoreOrder.WaitingDbCount = restoreOrder.RestoreOrderItems.Count(op => op.Status == RestoreOrderStatus.Waiting);
                restoreOrder.InProgressDbCount = restoreOrder.RestoreOrderItems.Count(op => op.Status == RestoreOrderStatus.InProgress);
                restoreOrder.SuccessDbCount = restoreOrder.RestoreOrderItems.Count(op => op.Status == RestoreOrderStatus.Done);
                restoreOrder.FailDbCount = restoreOrder.RestoreOrderItems.Count(op => op.Status == RestoreOrderStatus.Fail);

                foreach (var item in restoreOrder.RestoreOrderItems)
                {
                    //set database name
                    if (!string.IsNullOrEmpty(item.MdfPath))
                    {
                        item.DatabaseName = Path.GetFileNameWithoutExtension(item.MdfPath);
                    }
                    else
                    {
                        //Get File Name From Server
                        var fileBox = this._usnFileApiClient.GetAsync(item.CloudFileId).Result;
                        if (fileBox != null)
                        {
                            item.DatabaseName = fileBox.Name;
                        }
                    }
                }
            }

            return restoreOrder;
        }
        /// <summary>
        /// Rereads the row by id, so the result reflects what was last saved rather than in-memory
        /// changes.
        /// </summary>
        public RestoreOrderItem? GetInProgressRestoreOrderItem()
        {
            if (this.InProgressRestoreOrderItem == null)
                return null;

            return this._restoreOrderItemRepository.GetAsync(InProgressRestoreOrderItem.Id).Result;
        }

        /// <summary>
        /// Uses a parameterized COUNT over sys.databases, which returns an int, so the cast holds.
        /// Name matching follows the server's collation.
        /// </summary>
        private bool CheckDbExist(string connectionString, string databaseNameToCheck)
        {
            bool dbExists = false;

            string sql = "SELECT COUNT(*) FROM sys.databases WHERE name = @DatabaseName;";

            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                connection.Open();
                using (var command = new SqlCommand(sql, connection))
                {
                    command.Parameters.AddWithValue("@DatabaseName", databaseNameToCheck);
                    dbExists = (int)command.ExecuteScalar() > 0;
                }
            }

            return dbExists;
        }

        /// <summary>
        /// Finds the first file of the master database on a local SQL instance whose name matches
        /// one of the aliases for serverAddress. DownloadAsync uses its folder as the original data
        /// folder. It returns null when nothing matches.
        /// </summary>
        public string GetOriginalPath(string serverAddress)
        {
            var serverAddressAliasList = new string[] { 
                            /* Current host */
                            ".",
                            "localhost",
                            Environment.MachineName,

                            /* Given Address */
                            serverAddress,
                        }.Distinct().ToList();
            // Case-sensitive prefix check. localhost\SQLEXPRESS also adds MACHINENAME\SQLEXPRESS
            // as an alias.
            if (serverAddress.StartsWith("localhost"))
            {
                var localOne = serverAddress.Replace("localhost", Environment.MachineName);
                serverAddressAliasList.Add(localOne);
            }
            else
            {
                // An address such as a.b.c.d\INST also adds MACHINENAME\INST, replacing the first
                // IPv4-like match.
                if (this.ContainsIpAddress(serverAddress))
                {
                    var ip = this.GetIpAddress(serverAddress);
                    var local = serverAddress.Replace(ip, Environment.MachineName);
                    serverAddressAliasList.Add(local);
                }
            }

            string originalPath = null;
            // Instance names compare case-insensitively, but the database name must be exactly
            // "master".
            var master = StaticFunctions.GetSQLsInSystem().FirstOrDefault(op =>
                                serverAddressAliasList.Any(alias =>
                                alias.Equals(op.InstanceName.ToLowerInvariant(), StringComparison.InvariantCultureIgnoreCase)) &&
                                op.DatabaseName == "master");

            if (master != null && master.RelatedFiles.Count > 0)
            {
                originalPath = master.RelatedFiles.FirstOrDefault();
            }

            return originalPath;
        }

        /// <summary>
        /// Returns the backup item's original folder with one trailing separator, for example
        /// "D:\Data\ " becomes "D:\Data\". A zero id, a missing item or a missing folder returns
        /// null.
        /// </summary>
        public async Task<string> GetActualPath(Int64 cloudFileId)
        {
            if (cloudFileId == 0)
                return null;

            var item = (await this._databaseBackupItemRepository.QueryAsync(op => op.BackupFile.CloudId == cloudFileId)).FirstOrDefault();
            if (item == null || !Directory.Exists(item.OriginalPath))
                return null;

            // Trimming trailing separators before appending one avoids doubling them.
            return item.OriginalPath.Trim().TrimEnd(Path.PathSeparator, Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        }

        /// <summary>
        /// Mirrors the guard in Validate, so a true result means Restore would reject a new order.
        /// </summary>
        public bool IsRestoreInProgress()
        {
            return this.InProgressRestoreOrder != null;
        }

        public bool ContainsIpAddress(string input)
        {
            string pattern = @"\b\d{1,3}\.\d{1,3}\.\d{1,3}\.\d{1,3}\b";
            return Regex.IsMatch(input, pattern);
        }

        public string GetIpAddress(string input)
        {
            string pattern = @"\b\d{1,3}\.\d{1,3}\.\d{1,3}\.\d{1,3}\b";
            // Returns the first match, or an empty string when there is none. GetOriginalPath
            // calls ContainsIpAddress first.
            return Regex.Match(input, pattern).Value;
        }

        /// <summary>
        /// Builds the base name of the metadata file used by DownloadMetaDataAsync. A null backup
        /// item throws here.
        /// </summary>
        private string GetVersionName(DatabaseBackupItem databaseBackupItem)
        {
            return $"{databaseBackupItem.DbName.Replace(Utility.ServerDatabaseSeparator, "_")}_{databaseBackupItem.Id}";
        }

    }
}
