/*
 * Handles a service request by building two identical three-stage dataflow pipelines. In each
 * pipeline, items pass from a preparation stage to a folder synchronization stage and then to a
 * garbage-clearing stage. It then runs one-time initialization, queues a clearing of outdated
 * entries, starts the restore manager, and starts consumers for file-system and synchronization
 * topics. Finally, the request is handed to HandleSynchronizationRequestAsync, and its result is
 * returned. Every block shares the service's cancellation token, so cancelling it stops both
 * pipelines.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Interaction.TopicKeyStore;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.FileSystemMonitor;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Event;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Models;
using Sytetor.Backup.Desktop.Interoperability.EventDispatcher;
using System.Collections.Concurrent;
using System.Reflection.PortableExecutable;
using System.Threading.Channels;
using System.Threading.Tasks.Dataflow;
using TopicKeyStore = Sytetor.Backup.Desktop.Interoperability.Domains.Common.Interaction.TopicKeyStore;

namespace Sytetor.Backup.Desktop.FolderBackup.V2;
using Sytetor.Backup.Desktop.FileSystem;
using Sytetor.Backup.Desktop.FolderBackup.V2.SynchronizationStrategies;




public partial class FolderBackupServiceV2 :
ServiceBase<IFolderBackupContext>,
IFolderBackupService
{
    /// <summary>
    /// Each call assigns new instances to all six block fields, replacing any blocks left by an
    /// earlier call.
    /// </summary>
    public async Task<bool> HandleServiceRequestAsync(IServiceRequest request)
    {
        // Up to five items are prepared at once, and the same limit and token apply to every stage
        // below.
        _userFolderSyncPreparationBlock = new(
            PrepareForSynchronizationAsync,
            new() { MaxDegreeOfParallelism = 5, CancellationToken = CancellationTokenSource.Token });

        _userFolderSyncExecutionBlock = new(
            SynchronizeFolderAsync,
            new() { MaxDegreeOfParallelism = 5, CancellationToken = CancellationTokenSource.Token });

        // This stage ignores its input and runs a full garbage clear once for each item it
        // receives, so five items reaching it cause five clears.
        _userFolderSyncGarbageCollectionBlock = new(
            _ => _garbageCollectionService.ClearGarbageAsync(),
            new() { MaxDegreeOfParallelism = 5, CancellationToken = CancellationTokenSource.Token });

        // PropagateCompletion passes a Complete on the preparation block down to the later stages,
        // so waiting on the last block's completion covers the whole chain.
        _userFolderSyncPreparationBlock.LinkTo(_userFolderSyncExecutionBlock, new() { PropagateCompletion = true });
        _userFolderSyncExecutionBlock.LinkTo(_userFolderSyncGarbageCollectionBlock, new() { PropagateCompletion = true });

        _serviceFolderSyncPreparationBlock = new(
          PrepareForSynchronizationAsync,
          new() { MaxDegreeOfParallelism = 5, CancellationToken = CancellationTokenSource.Token });

        _serviceFolderSyncExecutionBlock = new(
            SynchronizeFolderAsync,
            new() { MaxDegreeOfParallelism = 5, CancellationToken = CancellationTokenSource.Token });

        _serviceFolderSyncGarbageCollectionBlock = new(
            _ => _garbageCollectionService.ClearGarbageAsync(),
            new() { MaxDegreeOfParallelism = 5, CancellationToken = CancellationTokenSource.Token });

        _serviceFolderSyncPreparationBlock.LinkTo(_serviceFolderSyncExecutionBlock, new() { PropagateCompletion = true });
        _serviceFolderSyncExecutionBlock.LinkTo(_serviceFolderSyncGarbageCollectionBlock, new() { PropagateCompletion = true });

        // The flag is set only after InitializeAsync returns, so if initialization throws, it runs
        // again on the next call.
        if (!_isInitialized)
        {
            await InitializeAsync(CancellationTokenSource.Token);
            _isInitialized = true;
        }
        // The send is not awaited, so the request does not wait for the clearing block to accept
        // the item.
        _ = _outdatedFilesAndFoldersClearingBlock.SendAsync(true);
        await _restoreManager.StarAsync();

        var FileSystemTopic = TopicKeyStore.FileSystemTopic.OutsideEvents.ToString();

        // The status check prevents a second start of the file-system consumer on repeated calls,
        // and HandleChangeAsync receives its change events.
        if (_fileSystemConsumer.Status != ComponentStatus.Running)
        {
            await _fileSystemConsumer.StartAsync(FileSystemTopic, 1, HandleChangeAsync);
        }

        var synchronizationTopic = TopicKeyStore.SynchronizationTopic.SynchronizationRequested.ToString();

        // Unlike the file-system consumer, these two consumers are started on every call without a
        // status check.
        await _syncEventConsumer.StartAsync(synchronizationTopic, 1, HandleSynchronizationEventAsync);
        await _syncRequestEventConsumer.StartAsync(SynchronizationRequestedEvent.TopicKey.ToString(), 1, SynchronizationRequestHandler);
        // The request itself is processed only after the pipelines, restore manager and consumers
        // have been started.
        return await HandleSynchronizationRequestAsync(request);
    }
}
