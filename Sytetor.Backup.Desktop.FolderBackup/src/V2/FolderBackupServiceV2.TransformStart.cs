/*
 * Builds two separate dataflow pipelines, one for user folders and one for service folders, and
 * starts the service that feeds them. Each pipeline turns a MonitoredFolder into a
 * FolderSyncInputV2, runs a synchronization strategy on it, and then forces a garbage collection
 * for each finished folder. StartAsync builds the pipelines first, queues a clearing of outdated
 * files, starts the restore manager and the event consumers, and only then synchronizes the
 * request. All of the blocks and the synchronization calls take the token of the shared
 * CancellationTokenSource.
 */
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using Sytetor.Backup.Desktop.FolderBackup.V2.SynchronizationStrategies;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Interaction.TopicKeyStore;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Event;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Models;
using Sytetor.Backup.Desktop.Interoperability.EventDispatcher;

namespace Sytetor.Backup.Desktop.FolderBackup.V2;

public partial class FolderBackupServiceV2 : ServiceBase<IFolderBackupContext>, IFolderBackupService
{
    private async Task PrepareResourcesAndInitializeTransform()
    {
        #region Resources
        
        #region UserFoldersPrepare
        // Up to five folders are prepared at once, and the output goes straight to the execution
        // block through the link below.
        _userFolderSyncPreparationBlock = new TransformBlock<MonitoredFolder, FolderSyncInputV2>(
            PrepareForSynchronizationAsync,
            new()
            {
                MaxDegreeOfParallelism = 5,
                CancellationToken = CancellationTokenSource.Token,
            });
        #endregion

        #region UserFoldersSync
        _userFolderSyncExecutionBlock = new TransformBlock<FolderSyncInputV2, int>(
            SynchronizeFolderAsync,
            new()
            {
                MaxDegreeOfParallelism = 5,
                CancellationToken = CancellationTokenSource.Token,
            });
        #endregion

        #region UserFoldersGC
        _userFolderSyncGarbageCollectionBlock = new ActionBlock<int>(
            (int _) =>
            {
                // The int result from synchronization is ignored. Each finished folder only
                // triggers a full collection, and with a parallelism of five several collections
                // can be requested at the same time.
                System.GC.Collect();
            },
            new()
            {
                MaxDegreeOfParallelism = 5,
                CancellationToken = CancellationTokenSource.Token,
            });
        #endregion

        #region UserFoldersLink
        // PropagateCompletion carries the completion or fault of the preparation block through the
        // execution block to the GC block. The GC block therefore finishes only after the blocks
        // before it have finished.
        _userFolderSyncPreparationBlock.LinkTo(_userFolderSyncExecutionBlock, new() { PropagateCompletion = true, });
        _userFolderSyncExecutionBlock.LinkTo(_userFolderSyncGarbageCollectionBlock, new() { PropagateCompletion = true, });
        #endregion

        #region ServiceFolderPrepare
        // This pipeline has the same shape as the user one but is separate, so service folders
        // queue and complete independently of user folders.
        _serviceFolderSyncPreparationBlock = new TransformBlock<MonitoredFolder, FolderSyncInputV2>(
            PrepareForSynchronizationAsync,
            new()
            {
                MaxDegreeOfParallelism = 5,
                CancellationToken = CancellationTokenSource.Token,
            });
        #endregion

        #region ServiceFolderSync
        _serviceFolderSyncExecutionBlock = new TransformBlock<FolderSyncInputV2, int>(
            SynchronizeFolderAsync,
            new()
            {
                MaxDegreeOfParallelism = 5,
                CancellationToken = CancellationTokenSource.Token,
            });
        #endregion

        #region ServiceFolderGC
        _serviceFolderSyncGarbageCollectionBlock = new ActionBlock<int>(
            (int _) =>
            {
                System.GC.Collect();
            },
            new()
            {
                MaxDegreeOfParallelism = 5,
                CancellationToken = CancellationTokenSource.Token,
            });
        #endregion

        #region ServiceFoldersLink
        _serviceFolderSyncPreparationBlock.LinkTo(_serviceFolderSyncExecutionBlock, new() { PropagateCompletion = true, });
        _serviceFolderSyncExecutionBlock.LinkTo(_serviceFolderSyncGarbageCollectionBlock, new() { PropagateCompletion = true, });
        #endregion

        #endregion

        // The blocks above are rebuilt on every call, while InitializeAsync runs only on the first
        // successful call. _isInitialized is set after the await, so if InitializeAsync throws,
        // the next call tries it again.
        if (_isInitialized) return;
        await InitializeAsync(CancellationTokenSource.Token);
        _isInitialized = true;
    }

    public async Task<bool> StartAsync(IServiceRequest request)
    {
        await PrepareResourcesAndInitializeTransform();

        // The send is not awaited, so startup continues without waiting for the clearing block to
        // accept the request.
        _ = _outdatedFilesAndFoldersClearingBlock.SendAsync(true);
        await _restoreManager.StarAsync();

        var fileSystemTopicKey = FileSystemTopic.MonitoredFolders.ToString();

        // An online consumer is not started again when StartAsync is repeated. A parallelism of 1
        // handles folder changes one at a time.
        if (_fileSystemConsumer.Status != ComponentStatus.Online)
        {
            await _fileSystemConsumer.StartAsync(fileSystemTopicKey, maxParallelismDegree: 1, HandleChangeAsync);
        }

        var syncTopicKey = SynchronizationTopic.SynchronizationRequestReceived.ToString();

        // The sync consumers are started without a status check, unlike the file system consumer
        // above.
        await _syncEventConsumer!.StartAsync(syncTopicKey, maxParallelismDegree: 1, HandleSyncRequest);
        await _syncRequestEventConsumer.StartAsync(SynchronizationRequestedEvent.TopicKey.ToString(), 1, HandleSynchronizationRequestedEventAsync);

        // The request is synchronized only after every consumer is listening, and the result
        // becomes the return value.
        return await SynchronizeAsync(request);
    }

    private async Task<int> SynchronizeFolderAsync(FolderSyncInputV2 input)
    {
        // User and service folders share the one strategy; unknown types throw
        // NotSupportedException, which faults the execution block that called this method.
        ISynchronizationStrategy synchronizationStrategy = input.MonitoredFolder.Type switch
        {
            MonitoredFolderType.User or MonitoredFolderType.Service => new UserFoldersSynchronization
            (
                context: Context,
                options: new()
                {
                    ReadThreadCount = 4,
                    WriteThreadCount = 4,
                    AdBlockRetryCount = 2,
                }
            ),
            _ => throw new NotSupportedException(),
        };

        try
        {
            return await synchronizationStrategy.SynchronizeAsync(input, CancellationTokenSource.Token);
        }
        catch (TaskCanceledException e) when (e.CancellationToken != CancellationTokenSource.Token)
        {
            // Only cancellations whose token is not the service's own token are caught here. They
            // queue a clearing of outdated files and give a result of 0. A cancellation of the
            // service token propagates out of this method.
            await _outdatedFilesAndFoldersClearingBlock.SendAsync(true);
        }
        // The 0 reached after a caught cancellation still flows on to the GC block like any other
        // result.
        return 0;
    }
}
