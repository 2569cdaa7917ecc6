using Autofac;
using AutoMapper;
using Microsoft.Extensions.Logging;
using BraleLix;
using Sytetor.Backup.Desktop.Interoperability.Base.Audit;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.ExceptionHandling;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.DatabaseBackup;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement;
using Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.Component;
using Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.Models;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using Sytetor.Backup.Desktop.Interoperability.Utility.Streams;
using Sytetor.Backup.Desktop.VersionManager.Model;
using System.Collections.Concurrent;
using System.Collections.Generic;
using USNBackup;
using SQLBackupManager = USNBackup.SQLBackupManager;
using SQLBackupStream = USNBackup.SQLBackupStream;
using SQLInformation = USNBackup.SQLInformation;
using SQLVersion = USNBackup.SQLVersion;
using TerminateBackupResult = USNBackup.TerminateBackupResult;
using BackupStream = Sytetor.Backup.Desktop.Interoperability.Utility.Streams.StreamBase;
using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;
using FileInfo = Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.File.FileInfo;

namespace Sytetor.Backup.Desktop.VersionManager.Components.VersionManagement;

public class UsnSqlVersionManager :
    Interoperability.Base.Encapsulation.Component.ComponentBase<IVersionManagementContext>,
    IUsnSqlVersionManager
{
    #region Private_Fields

    private readonly IDataEntityRepository<DatabaseBackupItem, long> _databaseBackupItemRepository;
    private readonly IDataEntityRepository<File, long> _fileRepository;
    private readonly IUsnFileApiClient _usnFileApiClient;
    private readonly IUsnStreamApiClient _streamApiClient;
    private readonly string _metadataFolder = Path.Join(IRuntimeInfo.WorkspacePathS, "Metadata").TrimEnd(Path.DirectorySeparatorChar);
    private readonly ConcurrentDictionary<long, UsnTaskExecutionContext> _taskExecutionData = new();
    private readonly IDatabaseBackupApiClient _databaseBackupApiClient;
    private List<SQLInformation> SQLs = new List<SQLInformation>();

    #endregion

    #region Ctor

    public UsnSqlVersionManager(
        ILifetimeScope lifetimeScope,
        IDataEntityRepository<DatabaseBackupItem, long> databaseBackupItemRepository,
        IDataEntityRepository<File, long> fileRepository,
        IUsnFileApiClient usnFileApiClient,
        IUsnStreamApiClient streamApiClient, IDatabaseBackupApiClient databaseBackupApiClient) : base(lifetimeScope)
    {
        _databaseBackupItemRepository = databaseBackupItemRepository;
        _usnFileApiClient = usnFileApiClient;
        _fileRepository = fileRepository;
        _usnFileApiClient = usnFileApiClient;
        _streamApiClient = streamApiClient;
        _databaseBackupItemRepository = databaseBackupItemRepository;
        _databaseBackupApiClient = databaseBackupApiClient;
        if (!Directory.Exists(_metadataFolder))
        {
            Directory.CreateDirectory(_metadataFolder);
        }
    }

    #endregion

    #region Public methods

    /// <inheritdoc />
    public async Task<IDeferredVersionTask> InitializeUsnBackupAsync(IEnumerable<File> files, CancellationToken ct = default)
    {

            #region Variables

            UsnTaskExecutionContext taskExecutionContext = null;
            SQLBackupManager manager = null;
            DatabaseBackupTask databaseBackupTask = null;

            #endregion
            if (files is null || files.Count() == 0)
            {
                throw Context.MessageFactory.CreateActivityException(
                    this,
                    ActivityOrigin.LocalService,
                    ActivityDomain.DatabaseBackup,
                    ActivityCharacteristics.Execute,
                    ActivityExceptionType.EntryNotFound,
                    -100, "", $"No File Provided For Create USN Versions ");
            }
            SQLs = StaticFunctions.GetSQLsInSystem();
            manager = new SQLBackupManager();
            Logger.LogDebug("USN Sql Backup Manager Created");

            foreach (var file in files)
            {
                DatabaseBackupItem databaseBackupItem = null;

                #region Queue Preparetion
                try
                {
                    #region Null Controls
                    databaseBackupItem = (await _databaseBackupItemRepository
                        .QueryAsync(item => item.BackupFileId == file.Id, nameof(DatabaseBackupItem.DatabaseBackupTask) + "." + nameof(DatabaseBackupTask.Task))

                    ).FirstOrDefault();

                    if (databaseBackupTask == null)
                    {
                        databaseBackupTask = databaseBackupItem.DatabaseBackupTask;
                    }
                    if (taskExecutionContext == null)
                    {
                        taskExecutionContext = _taskExecutionData.GetOrAdd(databaseBackupTask.Id, taskId => new UsnTaskExecutionContext(databaseBackupTask, this));
                    }
                    #endregion

                    var instanceName = databaseBackupItem.DbName.Substring(0,databaseBackupItem.DbName.LastIndexOf(global::USNBackup.Utility.ServerDatabaseSeparator,StringComparison.Ordinal));
                    var databaseName = databaseBackupItem.DbName[(databaseBackupItem.DbName.LastIndexOf(global::USNBackup.Utility.ServerDatabaseSeparator, StringComparison.Ordinal) + 1)..];
                    var dbExists = SQLs.FirstOrDefault(sqlInformation => sqlInformation.InstanceName.Trim().Equals(instanceName, StringComparison.OrdinalIgnoreCase) &&
                    sqlInformation.DatabaseName.Trim().Equals(databaseName, StringComparison.OrdinalIgnoreCase));
                    if (dbExists is null)
                    {
                        throw Context.MessageFactory.CreateActivityException(this, ActivityOrigin.LocalService,
                                ActivityDomain.DatabaseBackup,
                                ActivityCharacteristics.Execute, ActivityExceptionType.DefaultActivityException,
                                -100, "",
                                $"USN library is unable to access the database at the moment -UsnSqlVersionManager_CreateVersion. Database: {databaseBackupItem.DbName}, Server: {databaseBackupItem.DatabaseBackupTask?.ServerAddress}, Task: {databaseBackupItem.DatabaseBackupTask?.Task?.Name}");
                    }
                    bool isFullBackup = IsFullBackup(databaseBackupItem, out var caseDescription);
                    Logger.LogInformation(
"USN sql version create requested. USNDbBackupItem Cloud Id: {CloudId}, Database Name: {DbName}, Case: {CaseDescription}",
databaseBackupItem.CloudId, databaseBackupItem.DbName, caseDescription);

                    string? versionName = GetVersionName(databaseBackupItem); ;
                    var metadataPath = GetVersionMetadataFilePath(databaseBackupItem);
                    if (isFullBackup)
                    {
                        Logger.LogDebug("Instance Name : {InstanceName} , Database Name : {DatabaseName} added for FULL BACKUP", instanceName, databaseName);
                        manager.QueueFullBackup(instanceName, databaseName, ALNEMEX_COMPRESSION_TYPE.Zstd);

                    }
                    else
                    {
                        if (!isFullBackup && !System.IO.File.Exists(metadataPath))
                        {
                            Logger.LogDebug("Metadata is not found for Database : {DbName} . It will start to download", databaseBackupItem.DbName);

                            var downloadOperation = await _usnFileApiClient.GetMetadataDownloadOperationAsync(databaseBackupItem.BackupFile);
                            await _streamApiClient.DownloadMetaDataAsync(downloadOperation.Uuid,
                                               metadataPath,
                                               ct);

                        }
                        Logger.LogDebug("Instance Name : {InstanceName} , Database Name : {DatabaseName} added for VERSION BACKUP", instanceName, databaseName);
                        manager.QueueVersionBackup(metadataPath, ALNEMEX_COMPRESSION_TYPE.Zstd);

                    }
                }
                catch (Exception ex)
                {
                    Logger.LogError(ex, "Error at versioning flow preparation of the file: {fileName}", file.Name);

                    await UpdateDatabaseBackupItemAsync(databaseBackupItem, ex);

                }
                #endregion
            }

            manager.Submit();

            Logger.LogDebug($"USN Sql Backup Manager Submitted");

            
            foreach (var stream in manager.Streams)
            {

                try
                {

                    #region NULL Controls
                    if (stream == null)
                    {
                        Logger.LogError($"Could not create SQLBackupStream object! ");
                        continue;
                    }
                    var dbName = $"{stream.InstanceName}{USNBackup.Utility.ServerDatabaseSeparator}{stream.DatabaseName}";

                    var databaseBackupItem = (await _databaseBackupItemRepository
                        .QueryAsync(item => item.DbName == dbName && item.DatabaseBackupTaskId == databaseBackupTask.Id, nameof(DatabaseBackupItem.BackupFile))

                    ).FirstOrDefault();
                    if (stream.PrepareError != 0)
                    {
                        Logger.LogDebug("Preperation error! Enum value {PrepareError}, reason {ErrorDescription}", stream.PrepareError.ToString(), stream.ErrorDescription);

                        if (stream.RetryablePrepareBackupError)
                        {
                            Logger.LogDebug("InstanceName: {InstanceName} ,DatabaseName: {DatabaseName}  An error occured while prepearing the backup but you can retry after some time (5min for ex), it might work. Details depend on the error type", stream.InstanceName, stream.DatabaseName);
                        }
                        if (stream.UndefinedPrepareBackupError)
                        {
                            Logger.LogDebug("InstanceName: {InstanceName} ,DatabaseName: {DatabaseName} . Backup preperation error type was undefined. We dont know how to handle it, its on you. You may retry or abandon the chain. Send logs to developer first, as always.", stream.InstanceName, stream.DatabaseName);
                        }
                        if (stream.FatalPrepareBackupError) //STARTING A NEW CHAIN
                        {
                            Logger.LogDebug("InstanceName: {InstanceName} ,DatabaseName: {DatabaseName}  Backup preperation contains fatal error! This chain can not continue! Warn user and start a new chain", stream.InstanceName, stream.DatabaseName);
                            Logger.LogDebug("InstanceName: {InstanceName} ,DatabaseName: {DatabaseName}  File will be resetting SynchAt and UUID for a new chain. It will be take full backup next start.", stream.InstanceName, stream.DatabaseName);
                            await ResetBackupFileVersioningInfoAsync(databaseBackupItem);
                        }
                        stream.TerminateFailedStream();
                        await UpdateDatabaseBackupItemAsync(databaseBackupItem, new System.Exception(stream.ErrorDescription));
                        continue;

                    }
                    SQLInformation sqlinformation = SQLs.FirstOrDefault(sqlInformation =>
                    sqlInformation.InstanceName.Trim().Equals(stream.InstanceName, StringComparison.OrdinalIgnoreCase) &&

                    sqlInformation.DatabaseName.Trim().Equals(stream.DatabaseName, StringComparison.OrdinalIgnoreCase));

                    var executionContext = new UsnItemExecutionContext(Guid.Parse(stream.DatabaseBackupGuid))
                    {
                        Manager = manager,
                        DatabaseBackupItem = databaseBackupItem,
                        NativeBackupStream = stream,
                        DatabaseInformation = sqlinformation,
                        VersionName = GetVersionName(databaseBackupItem),
                        VersionMetadataFilePath = GetVersionMetadataFilePath(databaseBackupItem),
                        IsFullBackup = stream.Version == 0,
                        UltimateCancellationToken = ct,
                        RuntimeTask = null
                    };
                    #endregion
                    Logger.LogDebug("Execution Context ceated for {DbName}", databaseBackupItem.DbName);

                    executionContext.Payload = CreateDeferredBackupReference(executionContext);

                    #region Save Execution Context
                    Interoperability.Extensions.ServiceExtensions.ThrowIf(taskExecutionContext
                        .ItemExecutionData
                        .TryAdd(databaseBackupItem.Id, executionContext), false,
                        $"Unable to register execution context for database: {databaseBackupItem.DbName}, Task: {databaseBackupItem?.DatabaseBackupTask?.Task.Name}");
                    taskExecutionContext.Versions.Add(executionContext.Payload);
                    taskExecutionContext.Managers.GetOrAdd(manager, _ => new List<UsnItemExecutionContext>()).Add(executionContext);

                    #endregion

                }
                catch (Exception ex)
                {
                    Logger.LogError(ex.Message);
                }

            }
            
            _taskExecutionData
            .AddOrUpdate(databaseBackupTask.Id,
           taskExecutionContext,
           (key, existingValue) =>
           {
               return taskExecutionContext;
           });

            return taskExecutionContext;

        #region Local functions

        bool IsFullBackup(DatabaseBackupItem databaseBackupItem, out string caseDescription)
        {
            var lastBackupFile = databaseBackupItem.BackupFile ?? _fileRepository.GetAsync(databaseBackupItem.BackupFileId ?? throw Context.MessageFactory.CreateActivityException(this,
                ActivityOrigin.LocalService,
                ActivityDomain.DatabaseBackup,
                ActivityCharacteristics.Execute,
                ActivityExceptionType.DefaultActivityException,
                -100, "", $"USN library is unable to access the database at the moment -UsnSqlVersionManager_IsFullBackup. Database: {databaseBackupItem.DbName}, Server: {databaseBackupItem.DatabaseBackupTask?.ServerAddress}, Task: {databaseBackupItem.DatabaseBackupTask?.Task?.Name}")).GetAwaiter().GetResult();


            caseDescription = "No full backup case detected, a new version will be created";
            var isFullBackup = false;
            _databaseBackupApiClient.GetDatabaseBackupItemAsync(databaseBackupItem.CloudId).GetAwaiter().GetResult();
            var cloudFile = lastBackupFile.CloudId == null ? null : _usnFileApiClient.GetAsync((long)lastBackupFile.CloudId).GetAwaiter().GetResult();
            var lastCloudVersion = cloudFile?.LastVersion;

            if (lastBackupFile.CloudId == null)
            {
                caseDescription = "File CloudId is null. First version will be created";
                isFullBackup = true;
            }
            else if (lastBackupFile.Uuid == null)
            {
                caseDescription = "Uuid is null. First version will be created";
                isFullBackup = true;
            }
            else if (lastBackupFile.SynchedAt == null)
            {
                caseDescription = "SynchedAt is null. First version will be created";
                isFullBackup = true;
            }
            else if (GetFullBackup((long)lastBackupFile.CloudId).GetAwaiter().GetResult())
            {
                caseDescription = "15 days passed. A full backup will be created.";
                isFullBackup = true;
            }
            else
            {
                if (lastCloudVersion == null)
                {
                    throw Context.MessageFactory.CreateActivityException(this,
                        ActivityOrigin.LocalService,
                        ActivityDomain.DatabaseBackup,
                        ActivityCharacteristics.Execute,
                        ActivityExceptionType.DefaultActivityException,
                        -100, "", $"Couldn't get cloud-side info of the database. Database: {databaseBackupItem.DbName}, Server: {databaseBackupItem.DatabaseBackupTask?.ServerAddress}, Task: {databaseBackupItem.DatabaseBackupTask?.Task?.Name}");
                }

                #region Last Backup Status Missmatch

                //different logic if the last backup status is different than the latest backup status
                var status = databaseBackupItem.StatusType.AsEnumeration<DatabaseBackupStatus>();
                if ((status == DatabaseBackupStatus.Successful || status == DatabaseBackupStatus.LocalBackupCreated) && (lastCloudVersion.StatusId != 2))
                {
                    if (lastCloudVersion.StatusId != 2)
                    {
                        try
                        {
                            Logger.LogWarning("Database backup last status missmatch is being verified with the backend. Last local backup status: {localStatus}, Last cloud file version status: {cloudLastVersionStatus}", databaseBackupItem.StatusType.EnumerationKey, lastCloudVersion.StatusId);
                            var verifyActiveVersionResult = _usnFileApiClient.VerifyUsnFileAsync(lastBackupFile).GetAwaiter().GetResult();
                            Logger.LogWarning("Database backup last status missmatch verification result: {verificationResult}", verifyActiveVersionResult.JsonSerialize());

                            if (verifyActiveVersionResult.Success)
                            {
                                caseDescription = "Detected database backup last status missmatch fixed at cloudside, no need to switch to full backup.";
                                isFullBackup = false;
                            }
                            else
                            {
                                caseDescription = "Detected database backup last status missmatch couldn't be fixed at cloudside.";
                                isFullBackup = true;
                            }
                        }
                        catch (Exception e)
                        {
                            Logger.LogError(e, "Cannot continue backup without verifiying detected database backup last status missmatch resolution! Database: {dbName}, Server: {serverName}, Task: {taskName}",
                                databaseBackupItem.DbName, databaseBackupItem.DatabaseBackupTask?.ServerAddress, databaseBackupItem.DatabaseBackupTask?.Task?.Name);
                            throw Context.MessageFactory.CreateActivityException(this,
                                ActivityOrigin.LocalService,
                                ActivityDomain.DatabaseBackup,
                                ActivityCharacteristics.Execute,
                                ActivityExceptionType.DefaultActivityException,
                                -100, "", $"Cannot continue backup without verifiying detected database backup last status missmatch resolution!",
                                e);
                        }
                    }
                }
                #endregion

                #region Check Cloud Backup Last Version Missmatch
                else if (status == DatabaseBackupStatus.Successful || status == DatabaseBackupStatus.LocalBackupCreated ||
                         lastCloudVersion.StatusId != 2)
                {
                    // Check the last local version
                    if (lastCloudVersion.StatusId != 2)
                    {
                        if (!IsLastLocalVersionIntegrityExist(lastBackupFile, cloudFile, databaseBackupItem, out caseDescription))
                        {
                            caseDescription = $@"File last version integrity check failed: {caseDescription}";
                            isFullBackup = true;
                        }
                    }
                }
                #endregion
            }

            caseDescription += $" FileCloudId : {lastBackupFile.CloudId ?? 0}, FileId : {lastBackupFile.Id}, FileName : {lastBackupFile.Name} ";
            return isFullBackup;
        }

        bool IsLastLocalVersionIntegrityExist(File localBackupFile, FileInfo cloudFile, DatabaseBackupItem databaseBackupItem, out string comments)
        {
            var lastCloudVersion = cloudFile?.LastVersion;
            var metadataPath = GetVersionMetadataFilePath(databaseBackupItem);
            Logger.LogDebug("Starting file versions integrity check for Database: {DbName}", databaseBackupItem.DbName);
            try
            {
                if (!System.IO.File.Exists(metadataPath))
                {
                    Logger.LogDebug("Metadata is not found for Database : {DbName} . It will start to download", databaseBackupItem.DbName);
                    var downloadOperation = _usnFileApiClient.GetMetadataDownloadOperationAsync(databaseBackupItem.BackupFile).ConfigureAwait(false).GetAwaiter().GetResult();
                    _streamApiClient.DownloadMetaDataAsync(downloadOperation.Uuid,
                                       metadataPath, ct).ConfigureAwait(false).GetAwaiter().GetResult();
                }

                if (!System.IO.File.Exists(metadataPath))
                {
                    Logger.LogDebug("No metadata file available locallay. Returning file versions integrity check for Database: {DbName}", databaseBackupItem.DbName);
                    comments = "No local metadata found for the file!";
                    return false;
                }

                var lastVersion = new SQLVersion(Helpers.GetSQLVersionFromPath(metadataPath));
                if (lastVersion == null)
                {
                    Logger.LogDebug("No local version detected for Database: {DbName}. Returning file versions integrity check with failure.", databaseBackupItem.DbName);
                    comments = "No local version detected!";
                    return false;
                }

                // Check if the last version of the cloud matches the last version of the local backup.
                if (lastCloudVersion.NativeVersionNumber == lastVersion.Version &&
                    lastCloudVersion.ChainId == lastVersion.RelatedChainGuid &&
                    lastCloudVersion.StatusId == 2)
                {
                    Logger.LogDebug("Detected local version is comapatible with the last cloud version: {DbName}. Returning file versions integrity check with success.", databaseBackupItem.DbName);
                    comments = "Last local and cloud version are compatible.";
                    return true;
                }

                //Check if last cloud version is broken (whether failed or not uploaded).
                if (lastCloudVersion.NativeVersionNumber == lastVersion.Version &&
                    lastCloudVersion.ChainId == lastVersion.RelatedChainGuid &&
                    lastCloudVersion.StatusId != 2)
                {
                    Logger.LogWarning("Integrity check for {dbName} is asking the backend to repair the last cloud version with status: {cloudLastVersionStatus}", databaseBackupItem.DbName, lastCloudVersion.StatusId);
                    var verifyActiveVersionResult = _usnFileApiClient.VerifyUsnFileAsync(localBackupFile).GetAwaiter().GetResult();

                    Logger.LogWarning("Database backup file last version repair attempt result: {verificationResult}", verifyActiveVersionResult.JsonSerialize());

                    if (verifyActiveVersionResult.Success)
                    {
                        comments = "Detected last version deficiency fixed at cloudside.";
                        return true;
                    }

                    comments = "Detected last version deficiency couldn't be fixed at cloudside.";
                    return false;
                }

                //Skip the last version of the cloud
                var cloudPreviousVersion = cloudFile.Versions
                    .Where(item => item.VersionNumber < lastCloudVersion.VersionNumber)
                    .MaxBy(item => (item.VersionNumber));

                Logger.LogWarning("Integrity check for {dbName} is performing checks against the previous cloud version: {cloudPreviousVersionStatus}:{cloudPreviousVersionGuid}", databaseBackupItem.DbName, cloudPreviousVersion?.StatusId, cloudPreviousVersion?.ChainId);
                if (cloudPreviousVersion != null &&
                    cloudPreviousVersion.StatusId == 2 &&
                    cloudPreviousVersion.NativeVersionNumber == lastVersion.Version &&
                    cloudPreviousVersion.ChainId == lastVersion.RelatedChainGuid)
                {
                    comments = $"Previous cloud version is an active version matching the successful local version. Local version: {lastVersion.Version}:{lastVersion.RelatedChainGuid}, Cloud last version: {lastCloudVersion.NativeVersionNumber}:{lastCloudVersion.ChainId}, Cloud previous version: {cloudPreviousVersion.NativeVersionNumber}:{cloudPreviousVersion.ChainId}";
                    return true;
                }

                comments = $"No last version nor previous version of the cloud file is the same as the last successful local version. Local version: {lastVersion.Version}:{lastVersion.RelatedChainGuid}, Cloud last version: {lastCloudVersion.NativeVersionNumber}:{lastCloudVersion.ChainId}, Cloud previous version: {cloudPreviousVersion?.NativeVersionNumber}:{cloudPreviousVersion?.ChainId}";
                return false;


            }
            catch (Exception ex)
            {
                comments = $"An error occurred while processing the versions integrity check: {ex.Message}";
                return false;
            }

        }

        async Task UpdateDatabaseBackupItemAsync(DatabaseBackupItem databaseBackupItem, Exception exception)
        {
            if (databaseBackupItem == null)
                return;

            databaseBackupItem.DatabaseBackupTask = null;
            databaseBackupItem.StatusType = Context.Data.Lookup.DatabaseBackupStatusFailed;
            databaseBackupItem.StatusTypeId = databaseBackupItem.StatusType.Id;
            databaseBackupItem.StatusDate = DateTime.Now;
            databaseBackupItem.LastErrorMessage = exception.Message + (exception.InnerException != null ? " >> " + exception.InnerException.Message : "");
            await _databaseBackupItemRepository.UpdateAsync(databaseBackupItem);

            try
            {
                await _databaseBackupApiClient.UpdateDatabaseBackupItemAsync(databaseBackupItem.MapTo<DatabaseBackupItemUpdateReqInfo>());
            }
            catch (Exception e)
            {
                Logger.LogError(e, "Error during cloud-side update of the database backup item: {dbName}", databaseBackupItem.DbName);
            }
        }

        #endregion
    }

    /// <inheritdoc />
    public async Task<VersionInfo> CreateVersionAsync(File file, CancellationToken ct = default)
    {
        #region Null Controls

        DatabaseBackupItem databaseBackupItem = (await _databaseBackupItemRepository
            .QueryAsync(item => item.BackupFileId == file.Id, nameof(DatabaseBackupItem.DatabaseBackupTask) + "." + nameof(DatabaseBackupTask.Task))

        ).FirstOrDefault();

        if (databaseBackupItem == null)
        {
            throw Context
                .MessageFactory.CreateActivityException(this,
                    ActivityOrigin.LocalService,
                    ActivityDomain.DatabaseBackup,
                    ActivityCharacteristics.Execute,
                    ActivityExceptionType.EntryNotFound,
                    -100, "",
                    $"No corresponding database backup item found for specified file: {file}");
        }



        if (_taskExecutionData.Values.SelectMany(taskExecutionContext => taskExecutionContext.ItemExecutionData).Where(x => {

            return x.Value.Status == ExecutionStatus.WaitingForUpload || x.Value.Status == ExecutionStatus.WaitingForRetry || x.Value.Status == ExecutionStatus.InProgress;
        }).Count() >= 4)
        {

            Logger.LogDebug("Waiting for a backup slot to be available.. Database: {DbName}, Task: {TaskName}",
            databaseBackupItem.DbName, databaseBackupItem.DatabaseBackupTask?.Task?.Name);

            this.Watch(
                    (subject) => {
                       return subject._taskExecutionData.Values.SelectMany(taskExecutionContext => taskExecutionContext.ItemExecutionData).Where(x => {

                           return x.Value.Status == ExecutionStatus.WaitingForUpload || x.Value.Status == ExecutionStatus.WaitingForRetry || x.Value.Status == ExecutionStatus.InProgress;
                       }).Count() < 4
                       ;})
                .WaitFor(true,
                    options =>
                    {
                        options.CheckInterval = TimeSpan.FromSeconds(3);
                        options.Timeout = TimeSpan.FromDays(1);
                    });

            //Double check if slots are available.
            if (_taskExecutionData.Values.SelectMany(taskExecutionContext => taskExecutionContext.ItemExecutionData).Where(x =>    {

                return x.Value.Status == ExecutionStatus.WaitingForUpload || x.Value.Status == ExecutionStatus.WaitingForRetry || x.Value.Status == ExecutionStatus.InProgress;
            }).Count() >= 4)
            
            {
                throw Context.MessageFactory.CreateActivityException(this, ActivityOrigin.LocalService,
                    ActivityDomain.DatabaseBackup,
                    ActivityCharacteristics.Execute, ActivityExceptionType.DefaultActivityException,
                    -100, "",
                    $"No available backup slots: {databaseBackupItem.DbName}, Server: {databaseBackupItem.DatabaseBackupTask?.ServerAddress}, Task: {databaseBackupItem.DatabaseBackupTask?.Task?.Name}");
            }
        }

        var executionContext = FindExecutionContext(file.Id);
        executionContext.ThrowIfNull($"No context found for database: {databaseBackupItem.DbName}, Task: {databaseBackupItem.DatabaseBackupTask?.Task?.Name}");


        switch (executionContext.Status)
        {
            case ExecutionStatus.WaitingForUpload:
            case ExecutionStatus.WaitingForRetry:
            case ExecutionStatus.InProgress:
                throw Context.MessageFactory.CreateActivityException(this, ActivityOrigin.LocalService,
                    ActivityDomain.DatabaseBackup,
                    ActivityCharacteristics.Execute, ActivityExceptionType.DefaultActivityException,
                    -100, "",
                    $"The database is already being backed up: {databaseBackupItem.DbName}, Server: {databaseBackupItem.DatabaseBackupTask?.ServerAddress}, Task: {databaseBackupItem.DatabaseBackupTask?.Task?.Name}");
            case ExecutionStatus.Failed:
            case ExecutionStatus.Successful:
            default:

                if (!executionContext.IsFullBackup && (file.Uuid == null || file.SynchedAt == null || file.CloudId == null))
                {
                    Logger.LogError("Ending existing USN backup as the initialized backup type mismatches the backup file properties, probabaly a backup file reset case occurred. Database: {DbName}, Task: {databaseTask}",
                    databaseBackupItem.DbName, databaseBackupItem.DatabaseBackupTask?.Task?.Name);
                    FinishVersionExecution(executionContext);
                }
                if (executionContext.Status == ExecutionStatus.Cancelled ||
                    executionContext.Status == ExecutionStatus.Successful ||
                    executionContext.Status == ExecutionStatus.Failed)
                {
                    Logger.LogError("Ending existing USN backup as it was already finished ({itemStatus}). Database: {DbName}, Task: {databaseTask}",
                    executionContext.Status, databaseBackupItem.DbName, databaseBackupItem.DatabaseBackupTask?.Task?.Name);
                    FinishVersionExecution(executionContext);
                }
                if (executionContext.NativeBackupStream.PrepareError != 0)
                {
                    Logger.LogError("Ending existing USN backup as it has a preparation error {preparationError}. Database: {DbName}, Task: {databaseTask}",
                    executionContext.NativeBackupStream.PrepareError, databaseBackupItem.DbName, databaseBackupItem.DatabaseBackupTask?.Task?.Name);
                    FinishVersionExecution(executionContext);
                }
                if (executionContext.NativeBackupStream.StreamError != 0)
                {
                    Logger.LogError("Ending existing USN backup as it has a streaming error {streamingError}. Database: {DbName}, Task: {databaseTask}",
                    executionContext.NativeBackupStream.StreamError, databaseBackupItem.DbName, databaseBackupItem.DatabaseBackupTask?.Task?.Name);

                    FinishVersionExecution(executionContext);
                }

                //If SynchedAt and UUID are null, then this is the first version of the file.
                var isFirstVersion = !(file.Uuid != null && file.SynchedAt != null);

                var caseDescription = file.Uuid != null && file.SynchedAt != null ?
                    "Uuid and SynchedAt are not null. Version will be created" :
                    "Uuid or SynchedAt is null. First version will be created";

                Logger.LogInformation(
                    "USN sql version create requested. USNDbBackupItem Cloud Id: {CloudId}, Database Name: {DbName}, Case: {CaseDescription}",
                    databaseBackupItem.CloudId, databaseBackupItem.DbName, caseDescription);

                var deferredVersionTask = await BeginNewBackupAsync(databaseBackupItem, isFirstVersion, ct);

                Logger.LogInformation(isFirstVersion ? 
                    "First version created. USNDbBackupItem Cloud Id: {CloudId}, Database Name: {DbName}, Case: USNFile uuid or SyncedAt value is null" : 
                    "Version created. USNDbBackupItem Cloud Id: {CloudId}, Database Name: {DbName}, Case: USNFile uuid and SyncedAt value are not null",
                    databaseBackupItem.CloudId, databaseBackupItem.DbName);

                return deferredVersionTask.Payload;
        }
        #endregion
    }

    /// <inheritdoc />
    public IDeferredVersionTask GetDeferredVersionSet(long databaseTaskId)
    {
        _taskExecutionData.TryGetValue(databaseTaskId, out var context);

        return context;
    }

    #endregion

    #region Private Methods
    private async Task<UsnItemExecutionContext?> BeginNewBackupAsync(DatabaseBackupItem databaseBackupItem, bool isFullBackup, CancellationToken cancellationToken = default)
    {
            var instanceName = databaseBackupItem.DbName.Substring(0, databaseBackupItem.DbName.LastIndexOf(global::USNBackup.Utility.ServerDatabaseSeparator, StringComparison.Ordinal));
            var databaseName = databaseBackupItem.DbName[(databaseBackupItem.DbName.LastIndexOf(global::USNBackup.Utility.ServerDatabaseSeparator, StringComparison.Ordinal) + 1)..];
            var dbExists = SQLs.FirstOrDefault(sqlInformation => sqlInformation.InstanceName.Trim().Equals(instanceName, StringComparison.OrdinalIgnoreCase) &&
            sqlInformation.DatabaseName.Trim().Equals(databaseName,StringComparison.OrdinalIgnoreCase));
            if (dbExists is null)
            {
                throw Context.MessageFactory.CreateActivityException(this, ActivityOrigin.LocalService,
                        ActivityDomain.DatabaseBackup,
                        ActivityCharacteristics.Execute, ActivityExceptionType.DefaultActivityException,
                        -100, "",
                        $"USN library is unable to access the database at the moment -UsnSqlVersionManager_BeginNewBackup. Database: {databaseBackupItem.DbName}, Server: {databaseBackupItem.DatabaseBackupTask?.ServerAddress}, Task: {databaseBackupItem.DatabaseBackupTask?.Task?.Name}");
            }
            string? versionName = GetVersionName(databaseBackupItem);;
            var metadataPath = GetVersionMetadataFilePath(databaseBackupItem);

            #region Get Execution Context
            _taskExecutionData.TryGetValue(databaseBackupItem.DatabaseBackupTaskId, out var taskExecutionContext)
                .ThrowIf(false, $"No working set found for database backup task: {databaseBackupItem.DatabaseBackupTask?.Task?.Name}");

            taskExecutionContext.ItemExecutionData.TryGetValue(databaseBackupItem.Id, out var itemExecutionContext)
                .ThrowIf(false, $"No context found for {databaseBackupItem.DbName}, Task: {databaseBackupItem.DatabaseBackupTask?.Task?.Name}");
            #endregion
            
            var stream = itemExecutionContext.NativeBackupStream;
            databaseBackupItem.BackupFile.Uuid = Guid.Parse(stream.DatabaseBackupGuid);
            databaseBackupItem.BackupFile.Name = versionName;

            //Already set, just to make sure..
            itemExecutionContext.DatabaseBackupItem.BackupFile.Uuid = databaseBackupItem.BackupFile.Uuid;
            itemExecutionContext.DatabaseBackupItem.BackupFile.Name = databaseBackupItem.BackupFile.Name;


            // Set backup file original path.
            var dataFilePath = dbExists.RelatedFiles.FirstOrDefault(op => op.Contains("mdf", StringComparison.InvariantCultureIgnoreCase) || op.Contains("._MS", StringComparison.InvariantCultureIgnoreCase));

            if (!string.IsNullOrEmpty(dataFilePath))
                databaseBackupItem.OriginalPath = Path.GetDirectoryName(dataFilePath);

            databaseBackupItem.BackupFile.Length = stream.Length;
            await _databaseBackupItemRepository.UpdateAsync(databaseBackupItem,
                   options =>
                   {
                       options.SaveChanges = true;
                       options.UpdateReferencedEntities = false;
                       options.UseNewContextInstance = false;
                       options.KeepConnectionAlive = false;
                       options.TrackEntityState = false;
                   });

            if (!string.IsNullOrEmpty(databaseBackupItem.OriginalPath))
            {
                Logger.LogDebug("Updating database backup item in cloud. Original Path : {OriginalPath}", databaseBackupItem.OriginalPath);
                await _databaseBackupApiClient.UpdateDatabaseBackupItemAsync(Context.Mapper.Map<DatabaseBackupItemUpdateReqInfo>(databaseBackupItem));

            }


            await _fileRepository.UpdateAsync(databaseBackupItem.BackupFile);
            return itemExecutionContext;
        
    }

    private VersionInfo? CreateDeferredBackupReference(UsnItemExecutionContext executionContext)
    {
        var versionInfo = Context.ObjectFactory
            .CreateVersionObject(executionContext.DatabaseBackupItem.BackupFile, executionContext.IsFullBackup ? VersionType.Base : VersionType.Delta,
                null,
                null,
                    (long)executionContext.NativeBackupStream.RealLength,
                    Guid.Parse(executionContext.NativeBackupStream.DatabaseBackupGuid),
                    executionContext.NativeBackupStream.Version,
                    AdvanceBackupAsync);

        versionInfo.VersionLength = executionContext.NativeBackupStream.Length;
        versionInfo.RealLength = (long)executionContext.NativeBackupStream.RealLength;

        var backupStreamWrapper = new BackupStream(executionContext.NativeBackupStream, null, versionInfo);
        versionInfo.VersionStream = backupStreamWrapper;

        if (!executionContext.IsFullBackup)
        {
            versionInfo.VersionPath =
                executionContext.DatabaseBackupItem.BackupFile.Path;
        }

        return versionInfo;
    }

    private async Task<long> AdvanceBackupAsync(Stream input, Stream output, CancellationToken cancellationToken)
    {
        var backupStreamWrapper = input as BackupStream;

        var backupStream = input as SQLBackupStream ??
                           backupStreamWrapper?.InnerStream as SQLBackupStream ??
                           throw new ArgumentException(
                               $"The specified stream is not of type {nameof(SQLBackupStream)}", nameof(input));

        var executionContext = FindExecutionContext(backupStream.DatabaseBackupGuid);
        if (executionContext == null)
        {
            throw Context.MessageFactory
                .CreateActivityException(
                    this,
                    ActivityOrigin.LocalService,
                    ActivityDomain.DatabaseBackup,
                    ActivityCharacteristics.Read,
                    ActivityExceptionType.EntryNotFound,
                    -100, "",
                    "The specified stream was not recognised as a part of a known ongoing backup!");
        }

        var versionInfo = executionContext.Payload;
        var buffer = new byte[16 * 1024 * 1024];


        try
        {
            executionContext.ChangeStatus(ExecutionStatus.InProgress);
            var bytesRead = await input.ReadAsync(buffer, 0, buffer.Length, cancellationToken);
            while (!cancellationToken.IsCancellationRequested && bytesRead > 0 && backupStream.StreamError == 0)
            {
                await output.WriteAsync(buffer, 0, bytesRead, cancellationToken);
                bytesRead = await input.ReadAsync(buffer, 0, buffer.Length, cancellationToken);

            }
            backupStream.StreamError.ThrowIfNot(Stream_Error.Stream_Error_None, $"Error occured while reading from the USN backup stream! Error enum is : {backupStream.StreamError}");


            await output.FlushAsync(cancellationToken);

            var outputLength = output.Length;
            output.Close();

            //Save metadata and return its written path.
            executionContext.VersionMetadataFilePath = EndBackup(backupStream, executionContext.VersionMetadataFilePath);

            if (versionInfo != null && !cancellationToken.IsCancellationRequested)
            {
                versionInfo.SignatureStream = System.IO.File.OpenRead(executionContext.VersionMetadataFilePath);
            }

            //Remove the reference to the native stream.
            executionContext.NativeBackupStream = null;

            return outputLength;
        }
        catch (Exception exception)
        {
            Logger.LogError(exception, "Exception during backup creation!");

            try
            {
                if (executionContext.NativeBackupStream != null)
                {
                    EndBackup(executionContext.NativeBackupStream, executionContext.VersionMetadataFilePath + ".err");
                }
            }
            catch (Exception)
            {
                //We tried.
            }

            throw;
        }
        finally
        {

            backupStreamWrapper?.Dispose();
            Context.Runtime.CollectGarbage(true, true);
        }
    }

    private string? EndBackup(SQLBackupStream backupStream, string? metadataSavePath)
    {
        if (backupStream == null)
        {
            Logger.LogWarning("Attempted to end an USN backup with a null value backup stream! Check your logic..");
            return null;
        }

        UsnItemExecutionContext? executionContext = null;

        try
        {
            #region Null Controls
            executionContext = FindExecutionContext(backupStream.DatabaseBackupGuid);
            var item = executionContext?.DatabaseBackupItem;
            item.ThrowIfNull(
                $"No working set found for the native backup stream with id {backupStream.DatabaseBackupGuid}! Database Name: {backupStream.DatabaseName}");
            var backupFileItem = FindExecutionContext(item?.BackupFile?.Uuid)?.DatabaseBackupItem;
            backupFileItem.ThrowIfNull(
                $"No context found for the backup file! Database: {item.DbName}, Task: {item.DatabaseBackupTask?.Task?.Name}");
            backupFileItem.ThrowIfNot(item,
                $"The context found for the backup file mismatches with the context found for the native backup strqm! Database: {item.DbName}, Task: {item.DatabaseBackupTask?.Task?.Name}");

            #endregion
            if (backupStream.PrepareError != 0 || backupStream.StreamError != 0)
            {
                Logger.LogError(
                    $"USN backup failed! Prepare error value: {backupStream.PrepareError}, Stream error value: {backupStream.StreamError}, Error description: {backupStream.ErrorDescription}");
            }


            #region Preperation errors

            if (backupStream.RetryablePrepareBackupError)
            {
                throw Context.MessageFactory.CreateActivityException(this, ActivityOrigin.LocalService,
                    ActivityDomain.DatabaseBackup,
                    ActivityCharacteristics.Read, ActivityExceptionType.DefaultActivityException,
                    -100, "",
                    "An error occured while preparing the backup but you can retry after some time (5min for ex), it might work. Details depend on the error type");
            }

            if (backupStream.UndefinedPrepareBackupError)
            {
                throw Context.MessageFactory.CreateActivityException(this, ActivityOrigin.LocalService,
                    ActivityDomain.DatabaseBackup,
                    ActivityCharacteristics.Read, ActivityExceptionType.DefaultActivityException,
                    -100, "",
                    "Backup preparation error type was undefined. We dont know how to handle it, its on you. You may retry or abandon the chain. Send logs to developer first, as always.");
            }

            if (backupStream.FatalPrepareBackupError)
            {
                throw Context.MessageFactory.CreateActivityException(this, ActivityOrigin.LocalService,
                    ActivityDomain.DatabaseBackup,
                    ActivityCharacteristics.Read, ActivityExceptionType.DefaultActivityException,
                    -100, "",
                    "Backup preparation contains fatal error! This chain can not continue! Warn user and start a new chain");
            }

            backupStream.PrepareError.ThrowIfNot(BACKUP_ERROR.NONE,
                $"USN backup preparation error: {backupStream.PrepareError}");
            #endregion

            #region Streaming Error

            backupStream.StreamError.ThrowIfNot(Stream_Error.Stream_Error_None, $"USN backup stream error: {backupStream.StreamError}");

            #endregion

            #region Chain Completion Error

            backupStream.IsCompleted().ThrowIf(false,
                "USN backup stream was requested to end before all the backup content was read!");

            #endregion

            TerminateBackupResult? result = null;

            if (System.IO.File.Exists(metadataSavePath))
            {
                Logger.LogDebug("Metadata will remove for backup.");
                System.IO.File.Delete(metadataSavePath);
            }
            result = backupStream.TerminateSuccessfullStream(metadataSavePath);


            if (result != null && result.Success)
            {
                var metadataPath = result.MetadataPath;
                Logger.LogDebug("USN backup completed successfully. The binary file was not saved to disk, metadata file saved to " + metadataPath);
                executionContext?.ChangeStatus(ExecutionStatus.Successful);
                return metadataPath;
            }
            throw Context.MessageFactory.CreateActivityException(this, ActivityOrigin.LocalService,
                ActivityDomain.DatabaseBackup,
                ActivityCharacteristics.Execute, ActivityExceptionType.DefaultActivityException,
                -101, "",
                "Fatal error! Couldn't terminate the backup!. Check bg_nar_log_file");
        }
        catch (Exception exception)
        when(!(exception is ActivityException { Type: ActivityExceptionType.DefaultActivityException, ErrorCode: -101 }))
        {
            Logger.LogError(exception, "Terminating USN backup stream as failed!");

            try
            {
                backupStream.TerminateFailedStream();
            }
            catch (Exception e)
            {
                Logger.LogError(e, "USN backup fail termination error!");
            }
            throw;
        }
        finally
        {
            backupStream.Close();
            backupStream.Dispose();

            if (executionContext != null)
            {
                executionContext.NativeBackupStream = null;
                if (executionContext.Status == ExecutionStatus.InProgress)
                {
                    executionContext.ChangeStatus(ExecutionStatus.Failed);
                }
            }
        }
    }

    public Task CreateFileFromDeltaAsync(string basePath, string deltaPath, string destination)
    {
        // No need to implementation for USN
        throw new NotSupportedException();
    }

    #region TaskStateInfo

    /// <summary>
    /// An encapsulation for the method that frees all the resources allocated for the specified task
    /// </summary>
    /// <param name="taskId"></param>
    public void FinishTaskExecution(long taskId)
    {
        try
        {
            if (_taskExecutionData.TryGetValue(taskId, out var taskExecutionContext))
            {

                List<SQLBackupManager> keysToremove = taskExecutionContext.Managers.Keys?.ToList();
                if (keysToremove != null && keysToremove.Count > 0)
                {
                    Logger.LogDebug("Freeing Task Execution Context for Task: {TaskId}-{TaskName}",
                    taskExecutionContext.DatabaseBackupTask.Id, taskExecutionContext.DatabaseBackupTask.Task?.Name);


                    foreach (var manager in keysToremove)
                        {
                            Logger.LogDebug("Free Manager Called For {Id}", taskId);
                            if (taskExecutionContext.Managers.TryGetValue(manager, out var remainingItems) && remainingItems != null)
                            {
                                foreach (var remainingItem in remainingItems.ToList())
                                {
                                    FinishVersionExecution(remainingItem);
                                }
                            }
                            if (taskExecutionContext.Managers.ContainsKey(manager))
                            {
                                FreeManager(manager,taskId);
                            }
                        }

                }
                ClearExecutionData(taskId).ConfigureAwait(false).GetAwaiter().GetResult();
            }
        }

        catch (Exception ex)
        {
            Logger.LogDebug(ex.ToString());
        }
    }

    public async Task ClearExecutionData(long taskId)
    {

        if (!_taskExecutionData.TryGetValue(taskId, out var taskExecutionContext))
        {
            Logger.LogDebug("No USN execution data found for the specified taskId: {taskId}", taskId);
        }

        try
        {
            var databaseBackupItems = (await _databaseBackupItemRepository.QueryAsync(item => item.DatabaseBackupTaskId == taskId, nameof(DatabaseBackupItem.BackupFile), nameof(DatabaseBackupItem.DatabaseBackupTask) + "." + nameof(DatabaseBackupTask.Task))).ToList();

            foreach (var databaseBackupItem in databaseBackupItems)
            {
                var toRemove = FindExecutionContext(databaseBackupItem.BackupFile?.Uuid);
                if (toRemove != null)
                {
                    Logger.LogDebug("Clearing execution data for database {DbName}, Task: {taskName}, BackupFileUuid: {backupFileUuid}",
                        toRemove.DatabaseBackupItem.DbName, toRemove.DatabaseBackupItem.DatabaseBackupTask?.Task?.Name,
                        toRemove.DatabaseBackupItem.BackupFile?.Uuid);

                    if (_taskExecutionData.TryGetValue(toRemove.DatabaseBackupItem.DatabaseBackupTaskId, out taskExecutionContext))
                    {
                        taskExecutionContext.ItemExecutionData.TryRemove(toRemove.DatabaseBackupItem.Id, out _);
                    }
                }


                toRemove = FindExecutionContext(databaseBackupItem.BackupFileId);
                if (toRemove != null)
                {
                    Logger.LogDebug("Clearing execution data for database {DbName}, Task: {taskName}, BackupFileId: {backupFileId}",
                        toRemove.DatabaseBackupItem.DbName, toRemove.DatabaseBackupItem.DatabaseBackupTask?.Task?.Name,
                        toRemove.DatabaseBackupItem.BackupFileId);

                    if (_taskExecutionData.TryGetValue(toRemove.DatabaseBackupItem.DatabaseBackupTaskId, out taskExecutionContext))
                    {
                        taskExecutionContext.ItemExecutionData.TryRemove(toRemove.DatabaseBackupItem.Id, out _);
                    }
                }

            }

            if (taskExecutionContext?.ItemExecutionData.Count == 0)
            {
                _taskExecutionData.TryRemove(taskExecutionContext.Id, out _);


            }

            if (!_taskExecutionData.Any())
            {
                SQLs = new List<SQLInformation>();
            }


        }
        catch (Exception ex)
        {
            Logger.LogDebug(ex.ToString());
        }
    }

    public void FinishVersionExecution(File file)
    {
        var executionContext = FindExecutionContext(file.Uuid) ??
                               FindExecutionContext(file.Uuid?.ToString()) ??
                               FindExecutionContext(file.Id);

        if (executionContext == null)
        {
            Logger.LogWarning("Version finish requested but no execution context found for file: {file}", file);
            return;
        }

        FinishVersionExecution(executionContext);
    }
    public void FinishVersionExecution(System.Guid uuid)
    {
        var executionContext = FindExecutionContext(uuid) ??
                               FindExecutionContext(uuid.ToString());

        if (executionContext == null)
        {
            Logger.LogWarning("Version finish requested but no execution context found for Uuid: {file}", uuid);
            return;
        }

        FinishVersionExecution(executionContext);
    }

    private void FinishVersionExecution(UsnItemExecutionContext itemExecutionContext)
    {
        try
        {

            Logger.LogDebug("Removing USN database backup execution context. Database: {DbName}, Task: {TaskName}, ContextId: {executionId}",
            itemExecutionContext.DatabaseBackupItem?.DbName, itemExecutionContext.DatabaseBackupItem?.DatabaseBackupTask?.Task?.Name, itemExecutionContext.Id);

            if (itemExecutionContext.NativeBackupStream != null)
            {
                try
                {
                    EndBackup(itemExecutionContext.NativeBackupStream, itemExecutionContext.VersionMetadataFilePath);
                }
                catch (Exception exception)
                {
                    Logger.LogWarning(exception, "Ignoring the EndBackup failure. ContextId: {executionId}, Database: {databaseName}, Task: {taskName}",
                    itemExecutionContext.Id, itemExecutionContext.DatabaseBackupItem?.DbName, itemExecutionContext.DatabaseBackupItem?.DatabaseBackupTask?.Task?.Name);

                }
            }

            var taskExecutionContext = _taskExecutionData
                .GetValueOrDefault(itemExecutionContext.DatabaseBackupItem.DatabaseBackupTaskId);
            if (taskExecutionContext == null)
            {
                throw Context.MessageFactory.CreateActivityException(this,
                ActivityOrigin.LocalService,
                ActivityDomain.DatabaseBackup,
                ActivityCharacteristics.Read,
                ActivityExceptionType.EntryNotFound,
                -100, "",
                "No task execution context found for the specified database execution context!");
            }

            if (taskExecutionContext.ItemExecutionData.TryRemove(itemExecutionContext.DatabaseBackupItem.Id, out var itemToRemove))
            {
                itemToRemove.Payload.VersionStream?.Dispose();
                itemToRemove.Payload.SignatureStream?.Dispose();
                taskExecutionContext.Versions.Remove(itemToRemove.Payload);
            }
            else
            {
                Logger.LogWarning("Unable to remove execution data! Database: {DbName}, Task: {TaskName}, ContextId: {executionId}",
                    itemExecutionContext.DatabaseBackupItem?.DbName, itemExecutionContext.DatabaseBackupItem?.DatabaseBackupTask?.Task?.Name, itemExecutionContext.Id);

            }

            var manager = FindManager(itemExecutionContext.NativeBackupStream?.DatabaseBackupGuid) ??
                          FindManager(itemExecutionContext.DatabaseBackupItem?.BackupFile?.Uuid) ??
                          FindManager(itemExecutionContext.DatabaseBackupItem?.BackupFileId);
            if (manager != null && taskExecutionContext != null)
            {
                taskExecutionContext.Managers[manager].Remove(itemExecutionContext);
                if (taskExecutionContext.Managers[manager].Count == 0)
                {
                    FreeManager(manager, itemExecutionContext.DatabaseBackupItem.DatabaseBackupTaskId);
                }
            }
        }
        catch (Exception exception)
        {
            Logger.LogError(exception, "Error while Removing USN database backup execution context. ContextId: {executionId}, Database: {databaseName}, Task: {taskName}",
            itemExecutionContext.Id, itemExecutionContext.DatabaseBackupItem?.DbName, itemExecutionContext.DatabaseBackupItem?.DatabaseBackupTask?.Task?.Name);
        }
    }

    #endregion

    #region TaskExecutionProgression_Utility

    private UsnItemExecutionContext? FindExecutionContext(long? fileId)
    {
        if (fileId is not 0 and not null)
        {
            return _taskExecutionData.Values
                .SelectMany(taskExecutionContext => taskExecutionContext.ItemExecutionData.Values)
                .FirstOrDefault(item => (item.DatabaseBackupItem?.BackupFileId == fileId));
        }

        return null;
    }

    private UsnItemExecutionContext? FindExecutionContext(Guid? fileUuid)
    {
        if (fileUuid.GetValueOrDefault() != Guid.Empty)
        {
            return _taskExecutionData.Values
                .SelectMany(taskExecutionContext => taskExecutionContext.ItemExecutionData.Values)
                .FirstOrDefault(item => (item.DatabaseBackupItem?.BackupFile?.Uuid == fileUuid));
        }

        return null;
    }

    private UsnItemExecutionContext? FindExecutionContext(string? backupGuid)
    {
        if (!string.IsNullOrWhiteSpace(backupGuid))
        {
            return _taskExecutionData.Values
                .SelectMany(taskExecutionContext => taskExecutionContext.ItemExecutionData.Values)
                .FirstOrDefault(item => (Guid.TryParse(item.NativeBackupStream?.DatabaseBackupGuid, out var bGuid)
                                         && Guid.TryParse(backupGuid, out var bGuid1) && bGuid1 == bGuid));
        }

        return null;
    }

    private SQLBackupManager? FindManager(long? fileId)
    {
        if (fileId is not 0 and not null)
        {
            return _taskExecutionData.Values
                .SelectMany(taskExecutionContext => taskExecutionContext.Managers)
                .Where(manager => manager.Value
                    .Any(itemExecutionContext => itemExecutionContext.DatabaseBackupItem.BackupFileId == fileId))
                .FirstOrDefault().Key;
        }

        return null;
    }

    private SQLBackupManager? FindManager(Guid? fileUuid)
    {
        if (fileUuid.GetValueOrDefault() != Guid.Empty)
        {
            return _taskExecutionData.Values
                .SelectMany(taskExecutionContext => taskExecutionContext.Managers)
                .Where(manager => manager.Value
                    .Any(itemExecutionContext => itemExecutionContext.DatabaseBackupItem.BackupFile?.Uuid == fileUuid))
                .FirstOrDefault().Key;
        }

        return null;
    }

    private SQLBackupManager? FindManager(string? backupGuid)
    {
        if (!string.IsNullOrWhiteSpace(backupGuid))
        {
            return _taskExecutionData.Values
                .SelectMany(taskExecutionContext => taskExecutionContext.Managers)
                .Where(manager => manager.Value
                    .Any(itemExecutionContext => Guid.TryParse(itemExecutionContext.NativeBackupStream?.DatabaseBackupGuid, out var bGuid)
                                                 && Guid.TryParse(backupGuid, out var bGuid1) && bGuid1 == bGuid))
                .FirstOrDefault().Key;
        }

        return null;
    }

    private async Task<bool> GetFullBackup(long usnFileId)
    {
        int addDay = 15;
        var now = DateTime.Now;
        var fullVersions = await _usnFileApiClient.GetFileFullVersionsAsync(usnFileId);
        var lastFullVersion = fullVersions?.FirstOrDefault();

        if (lastFullVersion != null)
        {
            Logger.LogDebug("Last Full Version Date is : {Date}", lastFullVersion.CreatedAt);
            Logger.LogDebug("Remain Day For Full Backup {Day}", (int)(lastFullVersion.CreatedAt.AddDays(addDay) - now).TotalDays);
        }

        return lastFullVersion == null || lastFullVersion.CreatedAt.AddDays(addDay).Date <= now.Date;
    }

    #endregion

    #region Metadata_Utility

    private string? GetVersionMetadataFilePath(DatabaseBackupItem databaseBackupItem)
    {
        return Path.Join(_metadataFolder, GetVersionName(databaseBackupItem) + global::USNBackup.Utility.MetadataExtension);
    }

    private string? GetVersionName(DatabaseBackupItem databaseBackupItem)
    {
        return $"{databaseBackupItem.DbName.Replace(global::USNBackup.Utility.ServerDatabaseSeparator, "_")}_{databaseBackupItem.Id}";
    }

    private async Task ResetBackupFileVersioningInfoAsync(DatabaseBackupItem databaseBackupItem)
    {
        if (databaseBackupItem?.BackupFileId == null)
            return;
        try
        {
            Logger.LogDebug("Resetting Chain starting");
            var file = await _fileRepository.GetAsync(databaseBackupItem.BackupFileId.Value);
            file.SynchedAt = null;
            file.Uuid = null;
            databaseBackupItem.BackupFile = await _fileRepository.UpdateAsync(file);
        }
        catch (Exception ex)
        {
            Logger.LogDebug(ex.ToString());
        }
    }
    #endregion

    #endregion

    #region USN methods

    /// <summary>
    /// This method needs to be called at the end of every task iteration!
    /// Frees the SQLBackupMAnager instance after proper  post backup cleanup is done. 
    /// </summary>
    /// <param name="manager">Used manager</param>
    private void FreeManager(SQLBackupManager manager, long taskId)
    {
        if (_taskExecutionData.TryGetValue(taskId, out var taskExecutionContext) && 
            taskExecutionContext.Managers.TryGetValue(manager, out var contextsWorking) &&
            contextsWorking != null && contextsWorking.Count > 0)
        {
            throw Context.MessageFactory.CreateActivityException(this, ActivityOrigin.LocalService,
                ActivityDomain.DatabaseBackup,
                ActivityCharacteristics.Execute, ActivityExceptionType.DefaultActivityException,
                -100, "", $"The manager has unfinished backup items! Task: {taskExecutionContext?.DatabaseBackupTask.Id}-{taskExecutionContext?.DatabaseBackupTask.Task?.Name}");

        }
        manager.PostBackup();


        //Finally, Free the manager after the backup execution is done and cleanups are made
        if (manager != null)
        {
            manager.Free();
            taskExecutionContext?.Managers.TryRemove(manager, out _);
            Logger.LogDebug("USN Sql Backup Manager Freed for Task: {TaskId}-{TaskName}",
                taskExecutionContext?.DatabaseBackupTask.Id, taskExecutionContext?.DatabaseBackupTask.Task?.Name);
        }
    }

    #endregion
}
