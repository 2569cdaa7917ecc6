/*
 * Names how files are grouped; FileName, at zero, is the only member and the default.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Model
{

    public enum FileGroupAssociationType
    {
        FileName=0x00
    }
}
