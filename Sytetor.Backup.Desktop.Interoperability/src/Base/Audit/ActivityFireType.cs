/*
 * Three trigger kinds for an activity, numbered 0 to 2 by default.
 */
using Sytetor.Backup.Desktop.Interoperability.Extensions;

namespace Sytetor.Backup.Desktop.Interoperability.Base.Audit
{

    public enum ActivityFireType
    {
        Manual,
        Standard,
        Customized,
    }
}
