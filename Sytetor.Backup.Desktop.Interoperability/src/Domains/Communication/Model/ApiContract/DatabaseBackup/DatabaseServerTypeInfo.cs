/*
 * Names a database server type by id, as nested under a backup task's type key.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.DatabaseBackup
{
    public class DatabaseServerTypeInfo
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }
}
