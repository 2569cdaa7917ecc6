/*
 * Records what detected a change: a discovery scan or one of five file-system event kinds. Values
 * start at 1, so zero matches no member.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Model
{
    public enum FilesystemChangeDetectionSource : byte
    {
        Discovery =0x01,
        FilesystemCreateEvent=0x02,
        FilesystemModifyEvent = 0x03,
        FilesystemRenameEvent = 0x04,
        FilesystemDeleteEvent = 0x05,
        FilesystemMoveEvent=0x06
    }
}
