/*
 * Repository work modes ordered 0 to 2, from Forbidden through ReadOnly to Full.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model
{
    public enum DataRepositoryWorkMode
    {
        Forbidden = 0,

        ReadOnly = 1,

        Full = 2
    }
}
