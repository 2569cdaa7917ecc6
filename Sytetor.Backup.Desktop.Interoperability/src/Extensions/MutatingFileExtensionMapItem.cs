/*
 * Holds one old file extension and the new extension it maps to.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Extensions
{
    public class MutatingFileExtensionMapItem
    {
        public string OldExtension { get; set; }
        public string NewExtension { get; set; }
    }
}
