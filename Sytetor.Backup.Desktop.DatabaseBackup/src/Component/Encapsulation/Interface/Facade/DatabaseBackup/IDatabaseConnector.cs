namespace Sytetor.Backup.Desktop.DatabaseBackup.Component.Encapsulation.Interface.Facade.DatabaseBackup
{
    /// <summary>
    /// Interface for database connection components
    /// </summary>
    public partial interface IDatabaseConnector
    {

    }
}
