/*
 * Access modes: Read is 1 and Modify, unassigned, follows as 2.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model
{
    public enum DataAccessMode
    {
        Read = 1,

        Modify
    }
}
