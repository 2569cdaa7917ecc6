/*
 * Database server kinds with fixed values; Unknown is 0, the default for an unset field.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models
{
    public enum DatabaseServerType
    {
        Unknown = 0,
        MsSqlServer = 1,
        MySqlServer = 2,
        Firebird = 3,
        Oracle = 4,
        Postgre = 5,
        MsSqlServerUSN = 6,
        Mongo = 7
    }
}
