/*
 * Asset origins as single bits, with a matching [Flags] filter where Any is 0 and bits combine, so
 * Cloud | LocalUser is 3.
 */
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using System.ComponentModel.DataAnnotations;

namespace Sytetor.Backup.Desktop.Interoperability.Base.Audit
{

    public enum AssetOrigin
    {
        Cloud = 1,
        LocalUser = 2,
        LocalService = 4
    }
    [Flags]
    public enum AssetOriginFilter
    {
        Any = 0,
        Cloud = 1,
        LocalUser = 2,
        LocalService = 4
    }
}
