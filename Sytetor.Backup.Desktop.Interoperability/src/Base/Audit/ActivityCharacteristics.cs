/*
 * Operation kinds an activity can combine; each is its own bit, so Read | Update is 6.
 */
using Sytetor.Backup.Desktop.Interoperability.Extensions;

namespace Sytetor.Backup.Desktop.Interoperability.Base.Audit
{

    [Flags]
    public enum ActivityCharacteristics
    {
        Create = 1,
        Read = 2,
        Update = 4,
        Delete = 8,
        List = 16,
        Execute = 32,
    }


}
