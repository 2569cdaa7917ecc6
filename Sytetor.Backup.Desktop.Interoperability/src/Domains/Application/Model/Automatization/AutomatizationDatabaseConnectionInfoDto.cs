/*
 * Holds how to reach a database: its type as a raw number, the server, credentials and a file
 * path.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model.Automatization;

public class AutomatizationDatabaseConnectionInfoDto
{
    public int DatabaseType { get; set; }
    public string ServerAddress { get; set; }
    public string UserName { get; set; }
    public string Password { get; set; }
    public string DatabaseFilePath { get; set; }
}
