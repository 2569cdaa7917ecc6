/*
 * Kinds of file system change: create, modify, rename, delete and move.
 */
using Microsoft.Extensions.Logging;
using Serilog;

namespace Sytetor.Backup.Desktop.Interoperability.zTest
{
    public enum FileSystemActionType
    {
        Create,
        Modify,
        Rename,
        Delete,
        Move,
    }
}
