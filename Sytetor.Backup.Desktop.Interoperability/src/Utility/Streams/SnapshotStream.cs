namespace Sytetor.Backup.Desktop.Interoperability.Utility.Streams;

/// <summary>
/// Reads a file as of a snapshot. Where no shadow copy can be made (the VSS helper for other
/// platforms), it falls back to the live file, opened with the access and sharing asked for.
/// </summary>
public class SnapshotStream : FileStream
{
    public SnapshotStream(string path, FileAccess access = FileAccess.Read, FileShare share = FileShare.Read)
        : base(path, FileMode.Open, access, share)
    {
    }
}
