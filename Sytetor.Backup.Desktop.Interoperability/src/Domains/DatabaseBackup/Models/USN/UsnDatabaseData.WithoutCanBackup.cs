/*
 * Pairs a server address with one database name on it.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models.USN;

public class UsnDatabaseData
{
    public string ServerAddress { get; set; }
    public string DatabaseName { get; set; }
}
