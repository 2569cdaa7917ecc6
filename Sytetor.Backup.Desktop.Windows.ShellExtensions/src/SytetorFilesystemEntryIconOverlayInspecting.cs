using System.Runtime.InteropServices;
using SharpShell.Attributes;

namespace Sytetor.Backup.Desktop.Windows.ShellExtensions
{
    /// <summary>
    /// The overlay icon handler.
    /// </summary>
    [ComVisible(true)]
    [RegistrationName(
        "             SytetorFilesystemEntryIconOverlayInspecting")]
    // Space prepended before icon registration name to have priority lower than that of other icon overly extension :(
    public class SytetorFilesystemEntryIconOverlayInspecting : SytetorFilesystemEntryIconOverlayBase
    {
        /// <summary>
        /// Draws the Inspecting icon only when the cached status for a path is Inspecting. The base
        /// class does the lookup and caching.
        /// </summary>
        protected override FilesystemEntryInstantSyncStatus InstantSyncStatus => FilesystemEntryInstantSyncStatus.Inspecting;
    }
}
