/*
 * Pairs a database server type id with its name.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.DatabaseBackup;

public class DatabaseServerTypeInfo
{
    public int Id { get; set; }
    public string Name { get; set; }
}
