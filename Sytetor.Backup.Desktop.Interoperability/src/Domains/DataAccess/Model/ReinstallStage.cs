/*
 * Reinstall stages, valued 0 to 3 in declaration order, ending at Completed.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model
{
    public enum ReinstallStage
    {
        GetSubFolders,
        AssignFoldersParents,
        GetFiles,
        Completed
    }
}
