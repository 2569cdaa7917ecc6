/*
 * Watches backup folders on disk, turns raw watcher notifications into change events, groups
 * related notifications into chains, and publishes the ones judged final on the file-system change
 * topic. Each watcher callback builds an event and posts it to a single-threaded preparation
 * block. That block filters the event, decides whether it concerns a file, stores it in a shared
 * time-limited history and links it to an earlier related event. A second block then processes up
 * to 50 events at once, classifying each as temporary, continuation, move, overwrite or final, and
 * either drops it, delays it or publishes it. The history, its counter and the path-to-id map are
 * shared by both stages, and the history is read and written under StateLock.
 */
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using System.Threading.Tasks.Dataflow;
using Autofac;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Interaction;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Model;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Interaction.TopicKeyStore;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.FileSystemMonitor;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.FileSystemMonitor;
using TopicKeyStore = Sytetor.Backup.Desktop.Interoperability.Domains.Common.Interaction.TopicKeyStore;

// ReSharper disable PossibleLostFocus

#pragma warning disable SYSLIB0003

#pragma warning disable CA1416

namespace Sytetor.Backup.Desktop.FolderBackup.Components.FileSystem
{
    /// <inheritdoc cref="IFolderMonitor"/>
    public class FolderMonitor : ComponentBase<IFolderBackupContext>,IFolderMonitor
    {
        #region Fields
        /// <summary>
        /// Computed once per instance; used both as the Topic stamped on each event and as the
        /// topic passed to the publisher.
        /// </summary>
        private readonly string _changeEventTopic = TopicKeyStore.FileSystemTopic.FileSystemChange.ToString();
        /// <summary>
        /// Each folder owns three watchers under distinct keys: the Id itself for the file watcher,
        /// long.MinValue plus the Id for the directory watcher, and the negated Id for the watcher
        /// on the parent directory.
        /// </summary>
        private readonly ConcurrentDictionary<long, System.IO.FileSystemWatcher> _watchers = new();
        /// <summary>
        /// Maps a monitored root path to its folder id, so publishing can stamp RootFolderId and so
        /// a renamed root can be found by its old path.
        /// </summary>
        private readonly ConcurrentDictionary<string, long> _pathIdMap = new();
        /// <summary>
        /// Recent events keyed by an ever-growing counter; entries older than ContinuationInterval
        /// are pruned before each insert, so chain lookups only see events within that window.
        /// </summary>
        private readonly ConcurrentDictionary<long, FileSystemChangeEvent> _fileSystemChanges = new();
        /// <summary>
        /// Second stage: receives prepared events, including nulls for rejected ones, and
        /// classifies and publishes them.
        /// </summary>
        private readonly ActionBlock<FileSystemChangeEvent> _fseParallelProcessingBlock;
        /// <summary>
        /// First stage: prepares events one at a time in arrival order, so history insertion and
        /// chain linking never race.
        /// </summary>
        private readonly TransformBlock<FileSystemChangeEvent, FileSystemChangeEvent> _fseSteppedProcessingBlock;
        /// <summary>
        /// Only incremented inside StateLock, giving each stored event a unique key.
        /// </summary>
        private long _numberOfEventsReceived;
        
        /// <summary>
        /// Flattens each configured definition (a real extension and its temporary extensions) into
        /// regex pairs matched against a rename's old and new extension. For a definition mapping
        /// ".docx" to ".tmp", it yields ".docx" to ".tmp", ".tmp" to ".docx", and "" to ".docx";
        /// the empty pattern matches any old extension, including none. ToDictionary throws on
        /// duplicate keys, which would fail type initialisation.
        /// </summary>
        private static readonly MutatingFileExtensionMapItem[] MutatingFileExtensions = IRuntimeInfo
            .CoreApiS.MutatingFileExtensions
            .ToDictionary(item => item.Key, item => item.Value)
            .SelectMany(definition => definition.Value.SelectMany(tempExtension =>
            {
                // Both directions are listed because a save can rename the real file to the temp
                // name or the temp file back to the real name.
                var extensionPairs = new List<MutatingFileExtensionMapItem>
                {
                    new()
                    {
                        OldExtension = GenerateExtension(definition.Key),
                        NewExtension = GenerateExtension(tempExtension)
                    },
                    new()
                    {
                        OldExtension = GenerateExtension(tempExtension),
                        NewExtension = GenerateExtension(definition.Key)
                    }
                };

                // Compared exactly as configured, without trimming or case folding.
                if (tempExtension == ".tmp")
                    extensionPairs.Add(new()
                    {
                        OldExtension = "", // represent any extension when file previously has no extension 
                        NewExtension = GenerateExtension(definition.Key)
                    });

                // The SelectMany calls concatenate these per-extension lists into one flat array.
                return extensionPairs;
            }))
            .ToArray();
        
        /// <summary>
        /// PublishFileSystemChangeEvent throws for any reason outside this set.
        /// </summary>
        private static readonly FileSystemChangeEventStatus[] PublishReasons =
        {
            FileSystemChangeEventStatus.Timeout,
            FileSystemChangeEventStatus.InferredAsFinalized
        };

        private static readonly FileSystemChangeTypes[] ParallelProcessableChangeTypes =
        {
            FileSystemChangeTypes.Rename,
            FileSystemChangeTypes.Renamed
        };
        #endregion

        
        #region Construct

        /// <inheritdoc cref="IFolderMonitor"/>
        public FolderMonitor(ILifetimeScope lifetimeScope) : base(lifetimeScope)
        {
            // BoundedCapacity caps buffered events at 10000; Post on a full block returns false
            // instead of waiting.
            _fseSteppedProcessingBlock = new(PrepareFileSystemChangeEvent, new()
            {
                EnsureOrdered = true,
                MaxDegreeOfParallelism = 1,
                BoundedCapacity = 10000
            });

            // Up to 50 events are classified concurrently, so this stage reads the shared history
            // only as a snapshot taken under StateLock.
            _fseParallelProcessingBlock = new(ProcessFileSystemChangeEvent, new()
            {
                MaxDegreeOfParallelism = 50,
                BoundedCapacity = 10000,
                EnsureOrdered = true,
            });
            
            // Null outputs of the preparation step still flow through this link, which is why
            // ProcessFileSystemChangeEvent starts with a null check. PropagateCompletion passes
            // completion of the first block on to the second.
            _fseSteppedProcessingBlock.LinkTo(_fseParallelProcessingBlock, new()
            {
                PropagateCompletion = true,
            });
        }
        #endregion


        #region Private utility methods
        /// <summary>
        /// Turns a configured extension into a regex. "[REGEX]" (7 characters) marks a raw pattern
        /// that is used as given after the prefix; otherwise the first character, assumed to be the
        /// dot, is dropped. For example, " .Docx " becomes "^(?i)[.]Docx$", which matches ".docx"
        /// case-insensitively. An empty definition makes [1..] throw.
        /// </summary>
        private static string GenerateExtension(string extensionDefinition)
        {
            // Trimming first lets the prefix check and the slicing work on padded configuration
            // values.
            extensionDefinition = extensionDefinition.Trim();
            // The dot is wrapped in a character class so it matches a literal dot, and the anchors
            // prevent ".docx" from matching ".docxx".
            return extensionDefinition.StartsWith("[REGEX]")
                ? extensionDefinition[7..]
                : $"^(?i)[.]{extensionDefinition[1..]}$";
        }
        #endregion


        #region API methods
        /// <inheritdoc cref="IFolderMonitor"/>
        public bool StartMonitoringFolder(Folder folder)
        {
            // Returns true when all three watchers are running and false after logging if any step
            // throws, for example when the path does not exist.
            Logger.LogDebug("Attempting to monitor folder: {folder}", folder);

            // Recorded before the try block, so the mapping remains even if watcher creation
            // fails.
            _pathIdMap[folder.Path] = folder.Id;

            try
            {
                // This watcher reports file creation, deletion, rename and content writes anywhere
                // below the root.
                var watcherFiles = _watchers.GetOrAdd(folder.Id, _ => new(folder.Path));
                // This exact filter combination is what PrepareFileSystemChangeEvent checks to
                // treat a Deleted event as a file deletion.
                watcherFiles.NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.FileName;
                watcherFiles.Changed += FileChangeHandler;
                watcherFiles.Created += FileCreateHandler;
                watcherFiles.Deleted += FileDeleteHandler;
                watcherFiles.Renamed += FileRenameHandler;
                watcherFiles.Error += ErrorHandler;
                watcherFiles.IncludeSubdirectories = true;
                // Six times the default buffer reduces the chance of overflow during bursts. An
                // overflow surfaces through ErrorHandler, and the lost notifications are not
                // recovered.
                watcherFiles.InternalBufferSize *= 6;

                // A second watcher limited to directory names, so folder events are told apart
                // from file events by their source.
                var watcherFolders = _watchers.GetOrAdd(long.MinValue + folder.Id, _ => new(folder.Path));
                watcherFolders.NotifyFilter = NotifyFilters.DirectoryName;
                watcherFolders.Changed += FileChangeHandler;
                watcherFolders.Created += FileCreateHandler;
                watcherFolders.Deleted += FileDeleteHandler;
                watcherFolders.Renamed += FileRenameHandler;
                watcherFolders.Error += ErrorHandler;
                watcherFolders.IncludeSubdirectories = true;
                
                // Raising is enabled only after all handlers are attached, so no early
                // notification arrives without a subscriber.
                watcherFiles.EnableRaisingEvents = true;
                watcherFolders.EnableRaisingEvents = true;
                
                // A third watcher on the parent directory, filtered to the root's own name,
                // catches the root folder itself being renamed or deleted, which watchers inside
                // it cannot report.
                var watcher = _watchers.GetOrAdd(folder.Id * -1, _ => new(folder.Path));
                watcher.Changed += FileChangeHandler;
                watcher.Created += FileCreateHandler;
                watcher.Deleted += FileDeleteHandler;
                watcher.Renamed += FileRenameHandler;
                watcher.Error += ErrorHandler;
                watcher.NotifyFilter = NotifyFilters.DirectoryName;
                watcher.Filter = Path.GetFileName(folder.Path);
                // Path.GetDirectoryName returns null for a drive root, in which case the root path
                // itself is watched.
                watcher.Path = Path.GetDirectoryName(folder.Path) ?? folder.Path;
                watcher.EnableRaisingEvents = true;
                Logger.LogDebug("Folder is being monitored: {folder}", folder);
                return true;
            }
            catch (Exception e)
            {
                Logger.LogError(e, "Unable to monitor the folder: {BackupFolderPath}", folder.Path);
                return false;
            }
        }
        
        /// <inheritdoc cref="IFolderMonitor"/>
        public bool StopMonitoringFolder(Folder folder)
        {
            // Each of the three keys is removed and disposed independently.
            var encoded = _watchers.TryRemove(folder.Id, out var watcher);
            if (encoded) watcher.Dispose();

            var encodedCurrent = _watchers.TryRemove(long.MinValue + folder.Id, out var watcherCurrent);
            if (encodedCurrent) watcherCurrent.Dispose();
            
            var encodedParent = _watchers.TryRemove(folder.Id * -1, out var watcherParent);
            if (encodedParent) watcherParent.Dispose();

            // The non-short-circuit & makes sure all three removals above already ran; the result
            // is true only if all three watchers existed.
            return encoded & encodedCurrent & encodedParent;
        }

        /// <summary>
        /// The sender is carried along as the event's Source so later steps can tell which of the
        /// three watchers raised it.
        /// </summary>
        private void FileRenameHandler(object sender, RenamedEventArgs e)
        {
            EnqueueFileSystemChangeEvent(FileSystemChangeTypes.Rename, e.FullPath, e.OldFullPath, sender);
        }

        private void FileDeleteHandler(object sender, FileSystemEventArgs e)
        {
            EnqueueFileSystemChangeEvent(FileSystemChangeTypes.Deleted, e.FullPath, null, sender);
        }

        private void FileCreateHandler(object sender, FileSystemEventArgs e)
        {
            EnqueueFileSystemChangeEvent(FileSystemChangeTypes.Created, e.FullPath, null, sender);
        }
        
        private void FileChangeHandler(object sender, FileSystemEventArgs e)
        {
            EnqueueFileSystemChangeEvent(FileSystemChangeTypes.Changed, e.FullPath, null, sender);
        }

        /// <summary>
        /// Called for watcher failures such as buffer overflow. The label is derived from
        /// NotifyFilter, so both the directory watcher and the parent watcher are reported as
        /// "Directories".
        /// </summary>
        private void ErrorHandler(object sender, ErrorEventArgs e)
        {
            var currentWatcher = sender as System.IO.FileSystemWatcher;
            Logger.LogError(e.GetException(),
                "An error occurred in monitoring of filesystem changes. Folder: {FileSystemWatcherPath}, Watcher: {FileSystemWatcherType}",
                currentWatcher?.Path,
                currentWatcher.NotifyFilter == NotifyFilters.DirectoryName ? "Directories" : "Files");
        }

        /// <summary>
        /// Runs on the watcher's notification thread and only builds the event and posts it, so
        /// heavier work stays off that thread.
        /// </summary>
        private void EnqueueFileSystemChangeEvent(FileSystemChangeTypes changeType, string path, string oldPath,
            object sender)
        {
            try
            {
                // Date is local time and drives both ordering and expiry. Path.GetExtension
                // returns null for a null oldPath, so OldExtension is set only for renames.
                var @event = new FileSystemChangeEvent
                {
                    ChangeType = changeType,
                    Date = DateTime.Now,
                    Topic = _changeEventTopic,
                    Source = sender,
                    Name = Path.GetFileName(path),
                    Extension = Path.GetExtension(path)?.Trim(),
                    OldExtension = Path.GetExtension(oldPath)?.Trim(),
                    Path = path,
                    OldPath = oldPath,
                    Status = FileSystemChangeEventStatus.Preparing,
                    OnTimeout = PublishFileSystemChangeEvent
                };

                _fseSteppedProcessingBlock.Post(@event);
            }
            catch (Exception e)
            {
                Logger.LogError(e, "Failed to enqueue filesystem change event: {changeType} {path}", changeType,
                    path);
            }
        }
        
        /// <summary>
        /// Returns the event to pass to the processing stage, or null to drop it. Steps run in a
        /// fixed order: filters, the file-or-directory decision, pruning, storing, and finally
        /// linking to an earlier related event.
        /// </summary>
        private FileSystemChangeEvent PrepareFileSystemChangeEvent(FileSystemChangeEvent @event)
        {
            try
            {
                // Renames skip this filter, so renaming a file to or from an ignored name still
                // flows through the chain detection.
                if (@event.ChangeType != FileSystemChangeTypes.Rename &&
                    Context.Runtime.Configuration.IgnoredFileEventsBlockedImmediately &&
                    @event.Path.IsIgnoredFile(false, true, false))
                {
                    if (Context.Runtime.Configuration.IgnoredFileEventsLoggingEnabled)
                        Logger.LogDebug(
                            "Ignoring fs event for the file with ignored extension: {eventPath}, Change type: {eventChangeType}",
                            @event.Path, @event.ChangeType);
                    return null;
                }

                // The extension is upper-cased before lookup, so the configured list must hold
                // upper-case entries to match.
                if (Context.Runtime.Configuration.DiscoveryOnlyFileExtensions
                    .Contains(@event.Extension.ToUpperInvariant()))
                {
                    if (Context.Runtime.Configuration.DiscoveryOnlyFileEventsLoggingEnabled)
                        Logger.LogDebug(
                            "Ignoring fs event for discovery-only file: {eventPath}, Change type: {eventChangeType}",
                            @event.Path, @event.ChangeType);
                    return null;
                }

                // For existing paths, anything that is not a directory counts as a file, including
                // a path already gone by now. A deleted path can no longer be checked, so the
                // answer comes from the raising watcher's filter, which only the file watcher has
                // as LastWrite|FileName.
                @event.IsFile = @event.ChangeType switch
                {
                    FileSystemChangeTypes.Rename or FileSystemChangeTypes.Renamed or FileSystemChangeTypes.Changed
                        or FileSystemChangeTypes.Created => !Directory.Exists(@event.Path),
                    FileSystemChangeTypes.Deleted => @event.Source is System.IO.FileSystemWatcher w &&
                                                     w.NotifyFilter == (NotifyFilters.LastWrite |
                                                         NotifyFilters.FileName),
                    _ => throw new ArgumentOutOfRangeException(nameof(@event.ChangeType), @event.ChangeType, null)
                };

                // Directory Changed notifications carry no content change and are dropped here.
                if (!@event.IsFile && @event.ChangeType == FileSystemChangeTypes.Changed) return null;

                // Pruning before insertion keeps the history within ContinuationInterval for the
                // lookup below.
                DeleteExpiredEvents();

                List<FileSystemChangeEvent> list;
                lock (StateLock)
                {
                    // The snapshot is taken inside the lock, so the preparation stage and the
                    // processing stage never see a half-updated history.
                    if (_fileSystemChanges?.TryAdd(++_numberOfEventsReceived, @event) ?? false)
                    {
                        list = _fileSystemChanges.Values
                            .OrderByDescending(item => item.Date)
                            .ToList();

                        // Candidates are tried in order and the newest match wins: same path, an
                        // earlier event at this event's old path, an earlier rename away from this
                        // path, the same non-empty old path, and lastly a Delete of an entry with
                        // the same name and kind within FilesystemEntryMoveDuration before a
                        // Create, which is how a move between folders looks.
                        @event.Previous = list.FirstOrDefault(item =>
                                              item != @event && item.Date < @event.Date && item.Path == @event.Path)
                                          ?? list.FirstOrDefault(item =>
                                              item != @event && item.Date < @event.Date &&
                                              item.Path == @event.OldPath)
                                          ?? list.FirstOrDefault(item =>
                                              item != @event && item.Date < @event.Date &&
                                              item.OldPath == @event.Path)
                                          ?? list.FirstOrDefault(item =>
                                              item != @event && item.Date < @event.Date &&
                                              !string.IsNullOrWhiteSpace(@event.OldPath) &&
                                              item.OldPath == @event.OldPath)
                                          ?? list.FirstOrDefault(item =>
                                              item != @event && item.Date < @event.Date &&
                                              @event.ChangeType == FileSystemChangeTypes.Created &&
                                              item.ChangeType is FileSystemChangeTypes.Deleted &&
                                              item.Name == @event.Name &&
                                              item.IsFile == @event.IsFile &&
                                              (@event.Date - item.Date) <= FileSystemChangeEvent.FilesystemEntryMoveDuration
                                              );
                        
                        // A match that already has a successor is not used directly; Recurse over
                        // Next and Last select the end of its chain, and this event is appended
                        // there, so each chain stays a single line.
                        if (@event.Previous != null && @event.Previous.Next != @event)
                        {
                            @event.Previous = @event.Previous
                                .Recurse(item => item.Next)
                                .Last();
                            @event.Previous.Next = @event;
                        }

                        return @event;
                    }
                    else
                    {
                        IRuntimeInfo.CentralLoggerS.LogWarning("Filesystem event preparation failed: {fsEvent}", @event);
                        return null;
                    }
                }
            }
            catch (Exception e)
            {
                IRuntimeInfo.CentralLoggerS.LogError(e, "Filesystem event preparation failed: {fsEvent}", @event);
                return null;
            }
        }
        
        /// <summary>
        /// Runs concurrently on the processing block. Each branch either publishes, delays or drops
        /// the event; the catch keeps an exception from faulting the ActionBlock and halting all
        /// later events.
        /// </summary>
        private void ProcessFileSystemChangeEvent(FileSystemChangeEvent @event)
        {
            // Events rejected by the preparation stage arrive here as null.
            if (@event == null) return;
            
            try
            {
                List<FileSystemChangeEvent> list;
                lock (StateLock)
                {
                    // A snapshot is taken under the lock, because the preparation stage may add
                    // events while this one runs.
                    list = _fileSystemChanges.Values
                        .OrderByDescending(item => item.Date)
                        .ToList();
                }

                // Flags a possible multi-step save: an extensionless file created or written, or a
                // rename matching a mutating pair. For example, with ".docx" mapped to ".tmp",
                // renaming an extensionless temp file to "report.docx" matches the "" to ".docx"
                // pair.
                if (@event.IsFile &&
                    ((@event.ChangeType is FileSystemChangeTypes.Changed or FileSystemChangeTypes.Created) &&
                     string.IsNullOrWhiteSpace(@event.Extension) ||
                     @event.ChangeType == FileSystemChangeTypes.Rename &&
                     MutatingFileExtensions
                         .FirstOrDefault(item => 
                             Regex.IsMatch(@event.OldExtension ?? "DummyString", item.OldExtension) &&
                             Regex.IsMatch(@event.Extension ?? "DummyString", item.NewExtension)
                         ) != null))
                {
                    // A rename to a real extension completes the save, so it is reported as a
                    // content change of the final file.
                    if (@event.ChangeType == FileSystemChangeTypes.Rename &&
                        !@event.Extension.Equals(".tmp", StringComparison.OrdinalIgnoreCase))
                    {
                        Logger.LogDebug("Publishing finalized multi-part filesystem change: {event}", @event);
                        @event.ChangeType = FileSystemChangeTypes.Changed;
                        PublishFileSystemChangeEvent(@event, FileSystemChangeEventStatus.InferredAsFinalized);
                    }
                    else
                    {
                        // Links a rename without a predecessor to the newest earlier extensionless
                        // event, so publishing the final step later cancels that event's timer.
                        if (@event.ChangeType == FileSystemChangeTypes.Rename && @event.Previous == null)
                            @event.Previous = list.FirstOrDefault(item =>
                                item != @event && item.Date < @event.Date && string.IsNullOrEmpty(item.Extension));

                        
                        Logger.LogDebug("A potential multi-part filesystem change has been delayed: {event}", @event);
                        // If no finalizing rename arrives before MutationTimeout, the event
                        // publishes itself through OnTimeout.
                        @event.SchedulePublish(FileSystemChangeEvent.MutationTimeout);
                    }
                    
                    return;
                }

                if (@event.IsFile)
                {
                    // The first staged group that recognises the event decides; Temporary drops it
                    // and Persistent publishes it at once as a content change. Any other result
                    // falls through to the generic checks.
                    var stagedFileGroupChange = FileSystemExtensions
                        .StagedFileGroups
                        .Select(stagedFileGroup => new
                        {
                            stagedFileGroup, 
                            DetectedChangeType = stagedFileGroup.GetChangeType(@event.Path, @event.ChangeType, @event.Extension)
                        })
                        .FirstOrDefault(stagingItem => stagingItem.DetectedChangeType != FileGroupChangeType.None);

                    if (stagedFileGroupChange != null)
                    {
                        if (stagedFileGroupChange.DetectedChangeType == FileGroupChangeType.Temporary)
                        {
                            @event.Status = FileSystemChangeEventStatus.InferredAsTemporaryChange;
                            Logger.LogDebug("A temporary filesystem change in a staged file group has been ignored: {event}", @event);
                            return;
                        }

                        if (stagedFileGroupChange.DetectedChangeType == FileGroupChangeType.Persistent)
                        {
                            Logger.LogDebug(
                                "Altering filesystem change due detected 'staged file swap' pattern: {event} >>> {NewChangeType}",
                                @event,
                                FileSystemChangeTypes.Changed);
        
                            @event.ChangeType = FileSystemChangeTypes.Changed;
                            Logger.LogDebug("Publishing finalized staged filesystem change: {event}", @event);
                            PublishFileSystemChangeEvent(@event, FileSystemChangeEventStatus.InferredAsFinalized);
                            return;
                        }
                    }
                }
                
                // These checks run in order and each stops at the first match, so temporary and
                // post-temporary detection take precedence over publishing deletes.
                if (@event.IsPostTemporaryEvent())
                {
                    @event.Status = FileSystemChangeEventStatus.InferredAsPostTemporaryChange;
                    Logger.LogDebug("A post-temporary filesystem change has been ignored: {event}", @event);
                    return;
                }
                
                if (@event.IsTemporaryEvent())
                {
                    @event.Status = FileSystemChangeEventStatus.InferredAsTemporaryChange;
                    Logger.LogDebug("A temporary filesystem change has been ignored: {event}", @event);
                    return;
                }
                
                // Deletes are published here and never reach the move, overwrite or extension
                // filtering below.
                if (@event.ChangeType == FileSystemChangeTypes.Deleted)
                {
                    PublishFileSystemChangeEvent(@event, FileSystemChangeEventStatus.InferredAsFinal);
                    return;
                }

                if (@event.IsContinuationEvent())
                {
                    @event.Status = FileSystemChangeEventStatus.InferredAsContinuation;
                    Logger.LogDebug("A continuation filesystem change has been ignored: {event}", @event);
                    return;
                }
                
                // A move does not stop processing: the event becomes Renamed with the
                // predecessor's path as its old path and then goes through the overwrite check and
                // publication.
                if (@event.IsMoveEvent())
                {
                    var newChangeType = FileSystemChangeTypes.Renamed;
                    Logger.LogDebug(
                        "Altering filesystem change due detected 'move' pattern: {event} >>> {NewChangeType}",
                        @event,
                        newChangeType);
                    
                    @event.ChangeType = newChangeType;
                    @event.OldPath = @event.Previous.Path;
                }
                
                // An event recognised as an overwrite is rewritten to a plain content change and
                // processed further.
                if (@event.IsOverwriteEvent())
                {
                    var newChangeType = FileSystemChangeTypes.Changed;
                    Logger.LogDebug(
                        "Altering filesystem change due detected 'overwrite' pattern: {event} >>> {NewChangeType}",
                        @event,
                        newChangeType);
                    
                    @event.ChangeType = newChangeType;
                }

                // In Default mode, content events for files whose extension fails the
                // instant-backup filter are dropped. Renames, deletes, directories and
                // extensionless files are not affected by this filter.
                if (Context.Runtime.MonitoredFilesBackupSettings.BackupMode is MonitoredFilesBackupMode.Default &&
                    @event.ChangeType is not (FileSystemChangeTypes.Rename or FileSystemChangeTypes.Renamed or FileSystemChangeTypes.Deleted) &&
                    @event.IsFile &&
                    !string.IsNullOrWhiteSpace(@event.Extension) &&
                    !Context.Runtime.MonitoredFilesBackupSettings.InstantBackupExtensionsFilter.IsValid(@event.Extension)
                    )
                {
                    Logger.LogDebug(
                        "{eventChangeType} event ignored for file with no instant-backup supported extension: {eventPath}. Backup mode: {backupMode}",
                        @event.ChangeType, @event.Path, Context.Runtime.MonitoredFilesBackupSettings.BackupMode);
                    return;
                }

                PublishFileSystemChangeEvent(@event, FileSystemChangeEventStatus.InferredAsFinal);
            }
            catch (Exception e)
            {
                IRuntimeInfo.CentralLoggerS.LogError(e, "Filesystem event processing failed: {fsEvent}", @event);
            }
        }

        /// <summary>
        /// Returns false without publishing when the event did not come from a watcher. Before
        /// publishing, it cancels the predecessor's pending timer so a superseded delayed event is
        /// not published too.
        /// </summary>
        private bool PublishFileSystemChangeEvent(FileSystemChangeEvent @event, FileSystemChangeEventStatus reason)
        {
            if (@event?.Source is not System.IO.FileSystemWatcher watcher) return false;
            if (!PublishReasons.Contains(reason))
                throw new Exception($"Publish reason must be one of those: {string.Join(", ", PublishReasons)}");

            @event.Previous?.CancelSchedule();
            
            // If a folder has been renamed delete resoure monitoring entry.
            if (!string.IsNullOrWhiteSpace(watcher.Filter.TrimEnd('*')))
            {
                // Only the parent-directory watcher carries a real name filter. Its events concern
                // the root folder itself, so the old mapping and all three watchers are dropped,
                // and a rename restarts monitoring at the new path under the same id.
                _pathIdMap.TryRemove(@event.ChangeType == FileSystemChangeTypes.Rename ? @event.OldPath : @event.Path,
                    out var rootFolderId);
                @event.RootFolderId = rootFolderId;
                StopMonitoringFolder(new() { Id = rootFolderId });

                if (@event.ChangeType == FileSystemChangeTypes.Rename)
                {
                    StartMonitoringFolder(new() { Id = rootFolderId, Path = @event.Path });
                }
            }
            else
            {
                // For the file and directory watchers, the watcher's own path is the monitored
                // root, so the id is looked up from it; 0 means no root was found.
                var hasRoot = _pathIdMap.TryGetValue(watcher.Path, out var rooFolderId) ||
                              _pathIdMap.TryGetValue(Path.Join(watcher.Path, watcher.Filter), out rooFolderId) &&
                              (_watchers[rooFolderId].Path = @event.Path) != @event.OldPath;
                
                @event.RootFolderId = hasRoot ? rooFolderId : 0;
            }

            // Publishing blocks until the publisher finishes, which holds one of the block's 50
            // workers for that time.
            Context.Publisher.PublishAsync(@event, _changeEventTopic).GetAwaiter().GetResult();
            @event.End(reason);
            return true;
        }
        
        /// <summary>
        /// Removes events older than ContinuationInterval relative to now; the lock keeps removal
        /// from interleaving with insertion or snapshots.
        /// </summary>
        private bool DeleteExpiredEvents()
        {
            lock (StateLock)
            {
                foreach (var changeKey in _fileSystemChanges
                             .Where(item => item.Value.Date < DateTime.Now - FileSystemChangeEvent.ContinuationInterval)
                             .Select(item => item.Key).ToList())
                {
                    _fileSystemChanges.TryRemove(changeKey, out _);
                }

                return true;
            }
        }

        ///<inheritdoc cref="IFolderMonitor"/>   
        public bool IsMonitoringFolder(Folder folder)
        {
            // Only the file watcher's key is checked.
            return _watchers.ContainsKey(folder.Id);
        }
        #endregion
    }
}
