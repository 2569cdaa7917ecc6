namespace Sytetor.Backup.Desktop.FolderBackup.V2.SynchronizationStrategies
{
    /// <summary>
    /// The strategy the folder backup service picks by this name; the host registers one instance.
    /// </summary>
    public interface IDifferentialSynchronizationStrategy : ISynchronizationStrategy
    {
    }
}
