/*
 * A SQL backup stream counts as complete when empty or fully read from disk.
 */
using USNBackup;

namespace Sytetor.Backup.Desktop.VersionManager.Components;

public static class UsnBackupExtensions
{
    public static bool IsCompleted(this SQLBackupStream stream)
    {
        return stream.Length == 0 || (long)stream.NumberOfBytesReadFromDiskSoFar >= stream.Length;
    }
}
