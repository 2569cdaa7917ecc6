namespace Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Model
{
    /// <summary>
    /// None is the last member, with value 3, so a default-initialized filter is Synced, not None.
    /// </summary>
    public enum FilterType
    {
        Synced,      
        NotSynced,      
        BigFiles,
        None,
        // The names the files route uses: All is no filter; a folder-name search looks through sub-folders.
        All = None,
        FolderName,
        FolderAndFileName
    }
}
