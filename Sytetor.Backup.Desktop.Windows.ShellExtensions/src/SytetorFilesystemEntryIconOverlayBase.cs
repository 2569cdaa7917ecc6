/*
 * Windows shell icon overlay handlers built on SharpShell, where each subclass answers for exactly
 * one instant sync status. CanShowOverlay asks the agent through ApiClientStatic for a path's
 * status. It caches the answer for 15 seconds in a static dictionary shared by every subclass, so
 * one REST call per path serves all handlers within that window. Icons start as embedded
 * resources. EnsureShellResources can write them to disk, and LoadIcons can replace them with the
 * files under ResourcesPath.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using SharpShell.Attributes;
using SharpShell.Interop;
using SharpShell.SharpIconOverlayHandler;

namespace Sytetor.Backup.Desktop.Windows.ShellExtensions
{
    /// <summary>
    /// The overlay icon handler.
    /// </summary>
    [ComVisible(true)]
    public abstract class SytetorFilesystemEntryIconOverlayBase : SharpIconOverlayHandler
    {
        /// <summary>
        /// Serializes icon file creation and the whole body of CanShowOverlay, including cache
        /// pruning and the blocking agent call. Concurrent shell queries for different handlers
        /// therefore wait on one another.
        /// </summary>
        private static readonly object FileAccessLock = new object();

        private static readonly string OrganizationName = "Sytetor";
        private static readonly string ProductName = OrganizationName + " Backup Now";
        /// <summary>
        /// Resolves to CommonApplicationData\Sytetor\Sytetor Backup Now\Resources. LoadIcons reads
        /// from here no matter what path EnsureShellResources was given.
        /// </summary>
        private static readonly string ResourcesPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), OrganizationName, ProductName, "Resources");


        /// <summary>
        /// Maps a path to its status and the local time it was fetched; CanShowOverlay drops
        /// entries older than 15 seconds.
        /// </summary>
        private static readonly ConcurrentDictionary<string, (FilesystemEntryInstantSyncStatus, DateTime)> FilesystemEntryInstantSyncStatusDictionary = new ConcurrentDictionary<string, (FilesystemEntryInstantSyncStatus, DateTime)>();

        private static bool? _isAgentAccessible = null;

        private static bool _iconsCreated = false;
        private static bool _iconsLoaded = false;

        /// <summary>
        /// Static and shared by all subclasses; a null value means that status draws no overlay.
        /// </summary>
        protected static readonly ConcurrentDictionary<FilesystemEntryInstantSyncStatus, Icon> OverlayIcons = new ConcurrentDictionary<FilesystemEntryInstantSyncStatus, Icon>();

        /// <summary>
        /// Each concrete handler returns one fixed status and shows its overlay only for paths in
        /// that status.
        /// </summary>
        protected abstract FilesystemEntryInstantSyncStatus InstantSyncStatus { get; }

        /// <summary>
        /// NotMonitored gets a null icon here, so that handler never draws anything.
        /// </summary>
        static SytetorFilesystemEntryIconOverlayBase()
        {
            OverlayIcons.TryAdd(FilesystemEntryInstantSyncStatus.Unknown, Sytetor.Backup.Desktop.Windows.ShellExtensions.Resources._0_Unknown);
            OverlayIcons.TryAdd(FilesystemEntryInstantSyncStatus.Inspecting, Sytetor.Backup.Desktop.Windows.ShellExtensions.Resources._1_Inspecting);
            OverlayIcons.TryAdd(FilesystemEntryInstantSyncStatus.NotMonitored, null);
            OverlayIcons.TryAdd(FilesystemEntryInstantSyncStatus.Ignored, Sytetor.Backup.Desktop.Windows.ShellExtensions.Resources._3_Ignored);
            OverlayIcons.TryAdd(FilesystemEntryInstantSyncStatus.SynchPending, Sytetor.Backup.Desktop.Windows.ShellExtensions.Resources._4_SynchPending);
            OverlayIcons.TryAdd(FilesystemEntryInstantSyncStatus.Synching, Sytetor.Backup.Desktop.Windows.ShellExtensions.Resources._5_Synching);
            OverlayIcons.TryAdd(FilesystemEntryInstantSyncStatus.Synched, Sytetor.Backup.Desktop.Windows.ShellExtensions.Resources._6_Synched);
            OverlayIcons.TryAdd(FilesystemEntryInstantSyncStatus.SyncError, Sytetor.Backup.Desktop.Windows.ShellExtensions.Resources._7_SyncError);
        }

        /// <summary>
        /// Checks _iconsCreated outside the lock and sets it inside. Files are written only when
        /// the directory is absent, so an existing directory is taken as complete even if some
        /// icons are missing.
        /// </summary>
        public static void EnsureShellResources(string path)
        {
            if (_iconsCreated)
                return;
            lock (FileAccessLock)
            {
                if (!System.IO.Directory.Exists(path))
                {
                    System.IO.Directory.CreateDirectory(path);
                    SaveIcon(Sytetor.Backup.Desktop.Windows.ShellExtensions.Resources._0_Unknown, System.IO.Path.Combine(path, "0_Unknown.ico"));
                    SaveIcon(Sytetor.Backup.Desktop.Windows.ShellExtensions.Resources._1_Inspecting, System.IO.Path.Combine(path, "1_Inspecting.ico"));
                    SaveIcon(Sytetor.Backup.Desktop.Windows.ShellExtensions.Resources._2_NotMonitored, System.IO.Path.Combine(path, "2_NotMonitored.ico"));
                    SaveIcon(Sytetor.Backup.Desktop.Windows.ShellExtensions.Resources._3_Ignored, System.IO.Path.Combine(path, "3_Ignored.ico"));
                    SaveIcon(Sytetor.Backup.Desktop.Windows.ShellExtensions.Resources._4_SynchPending, System.IO.Path.Combine(path, "4_SynchPending.ico"));
                    SaveIcon(Sytetor.Backup.Desktop.Windows.ShellExtensions.Resources._5_Synching, System.IO.Path.Combine(path, "5_Synching.ico"));
                    SaveIcon(Sytetor.Backup.Desktop.Windows.ShellExtensions.Resources._6_Synched, System.IO.Path.Combine(path, "6_Synched.ico"));
                    SaveIcon(Sytetor.Backup.Desktop.Windows.ShellExtensions.Resources._7_SyncError, System.IO.Path.Combine(path, "7_SyncError.ico"));

                }
                _iconsCreated = true;
            }
        }

        /// <summary>
        /// FileMode.Create overwrites any existing file of the same name.
        /// </summary>
        private static void SaveIcon(Icon icon, string path)
        {
            using (var stream = new System.IO.FileStream(path, System.IO.FileMode.Create))
            {
                icon.Save(stream);
            }
        }

        /// <summary>
        /// Runs without a lock. A missing icon file makes the Icon constructor throw before
        /// _iconsLoaded is set, so a later call tries again from the start.
        /// </summary>
        protected static void LoadIcons()
        {
            if (_iconsLoaded)
                return;
            OverlayIcons[FilesystemEntryInstantSyncStatus.Unknown] = new System.Drawing.Icon(System.IO.Path.Combine(ResourcesPath, "0_Unknown.ico"));
            OverlayIcons[FilesystemEntryInstantSyncStatus.Inspecting] = new System.Drawing.Icon(System.IO.Path.Combine(ResourcesPath, "1_Inspecting.ico"));
            OverlayIcons[FilesystemEntryInstantSyncStatus.NotMonitored] = null;
            OverlayIcons[FilesystemEntryInstantSyncStatus.Ignored] = new System.Drawing.Icon(System.IO.Path.Combine(ResourcesPath, "3_Ignored.ico"));
            OverlayIcons[FilesystemEntryInstantSyncStatus.SynchPending] = new System.Drawing.Icon(System.IO.Path.Combine(ResourcesPath, "4_SynchPending.ico"));
            OverlayIcons[FilesystemEntryInstantSyncStatus.Synching] = new System.Drawing.Icon(System.IO.Path.Combine(ResourcesPath, "5_Synching.ico"));
            OverlayIcons[FilesystemEntryInstantSyncStatus.Synched] = new System.Drawing.Icon(System.IO.Path.Combine(ResourcesPath, "6_Synched.ico"));
            OverlayIcons[FilesystemEntryInstantSyncStatus.SyncError] = new System.Drawing.Icon(System.IO.Path.Combine(ResourcesPath, "7_SyncError.ico"));
            _iconsLoaded = true;
        }

        /// <summary>
        /// Gets the priority of this instance.
        /// </summary>
        protected override int GetPriority()
        {
            // Every handler returns the same priority, so no subclass outranks another through
            // this value.
            return 1;
        }

        protected override bool CanShowOverlay(string path, FILE_ATTRIBUTE attributes)
        {
            lock (FileAccessLock)
            {
                // Prunes stale cache entries on every call. An entry fetched at time t is removed
                // on the first call made more than 15 seconds after t.
                List<KeyValuePair<string, (FilesystemEntryInstantSyncStatus, DateTime)>> expiredEntries = FilesystemEntryInstantSyncStatusDictionary.Where(item => item.Value.Item2 < DateTime.Now.AddSeconds(-15)).ToList();
                expiredEntries.ForEach(item =>
                {
                    FilesystemEntryInstantSyncStatusDictionary.TryRemove(item.Key,
                        out (FilesystemEntryInstantSyncStatus, DateTime) _);
                });

                // Only the listener table is checked here, so no REST call is made when nothing
                // listens on the agent port.
                if (string.IsNullOrWhiteSpace(path) || !ApiClientStatic.IsAgentAccessible())
                    return false;

                // On a cache miss, blocks on GetInstantSyncStatusAsync and stores the result with
                // the current time. The update delegate keeps any existing value, and the lock
                // ensures only one fetch per path per window. A failed fetch yields NotMonitored,
                // which is cached like any other status.
                FilesystemEntryInstantSyncStatus status = FilesystemEntryInstantSyncStatusDictionary.TryGetValue(path, out var existingValue) ? existingValue.Item1 : FilesystemEntryInstantSyncStatusDictionary.AddOrUpdate(path, new ValueTuple<FilesystemEntryInstantSyncStatus, DateTime>(ApiClientStatic.GetInstantSyncStatusAsync(path).ConfigureAwait(false).GetAwaiter().GetResult(), DateTime.Now), (key, value) => value).Item1;

                // True only when the path's status equals this handler's status and that status
                // has a non-null icon.
                return status == InstantSyncStatus && OverlayIcons.TryGetValue(InstantSyncStatus, out var icon) && icon != null;
            }
        }

        /// <summary>
        /// Gets the overlay icon.
        /// </summary>
        /// <returns>Icon to be overlayed on the file. Null for no overlay.</returns>
        protected override Icon GetOverlayIcon()
        {
            // Falls back to the NotMonitored entry, which is null and therefore means no overlay.
            return OverlayIcons.TryGetValue(InstantSyncStatus, out var icon) ? icon : OverlayIcons[FilesystemEntryInstantSyncStatus.NotMonitored];
        }
    }
}
