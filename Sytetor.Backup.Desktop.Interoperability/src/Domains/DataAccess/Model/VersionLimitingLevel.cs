/*
 * Version limiting levels from NoBlock at 0 up to Generic at 4.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model
{
    public enum VersionLimitingLevel
    {
        NoBlock = 0,
        First = 1,
        Second = 2,
        Third = 3,
        Generic = 4
    }
}
