/*
 * Names folder operations as fixed integers 0 to 8; Move is 6 here, not 5.
 */
namespace Sytetor.Backup.Desktop.Communication.Model;
public enum CloudActivityMonitoredFolder
{
    Read = 0,
    Create = 1,
    Update = 2,
    Delete = 3,
    Restore = 4,
    Activate = 5,
    Move = 6,
    Trim = 7,
    Expand = 8
}
