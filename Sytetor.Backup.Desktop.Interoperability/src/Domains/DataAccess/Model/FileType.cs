/*
 * File categories with fixed values: Backup 0, Database 1, Pst 2, Dms 3.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model
{
    public enum FileType
    {
        Backup = 0,
        Database = 1,
        Pst = 2,
        Dms = 3
    }
}
