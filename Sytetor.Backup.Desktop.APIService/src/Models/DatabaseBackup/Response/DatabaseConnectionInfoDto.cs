/*
 * Connection details for a database server: a numeric type, server address, user name, password
 * and a database file path.
 */
namespace Sytetor.Backup.Desktop.APIService.Models.DatabaseBackup.Response
{
    public class DatabaseConnectionInfoDto
    {
        public int DatabaseType { get; set; }
        public string ServerAddress { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public string DatabaseFilePath { get; set; }
    }
}
