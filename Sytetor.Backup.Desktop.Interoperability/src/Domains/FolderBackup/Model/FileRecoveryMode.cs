namespace Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Model
{
    /// <summary>
    /// Rebase is 0 and the only mode, so a default value selects it.
    /// </summary>
    public enum  FileRecoveryMode
    {
        /// <summary>
        /// Forces the files urls to match the file path
        /// </summary>
        Rebase=0x00
        
    }
}
