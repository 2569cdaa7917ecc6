/*
 * Bundles what a connection needs: server address, credentials, database file path and server
 * type.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;

public class DatabaseConnectionInfo
{
    public string ServerAddress { get; set; }
    public string UserName { get; set; }
    public string Password { get; set; }
    public string DbPath { get; set; }
    public DatabaseServerType ServerType { get; set; }
}
