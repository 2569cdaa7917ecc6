/*
 * Names file operations as fixed integers 0 to 12; operations on versions have their own members,
 * 6 to 10.
 */
namespace Sytetor.Backup.Desktop.Communication.Model;
public enum CloudActivityMonitoredFile
{
    Read = 0,
    Create = 1,
    Update = 2,
    Delete = 3,
    Restore = 4,
    Move = 5,
    ReadVersion = 6,
    CreateVersion = 7,
    UpdateVersion = 8,
    DeleteVersion = 9,
    RestoreVersion = 10,
    GetUploadOperation = 11,
    GetUploadId = 12
}
