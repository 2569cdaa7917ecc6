/*
 * Pairs a database name and server address with whether that database can be backed up.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models.USN;

public class UsnDatabaseData {
    public string ServerAddress { get; set; }
    public string DatabaseName { get; set; }
    public bool CanBackup { get; set; }
}
