/*
 * Names the lookup groups; the members take the values 0, 1 and 2.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.Common.Lookup
{
    public enum LookupGroup
    {
        DatabaseServerType,
        TaskType,
        TaskStatus
    }
}
