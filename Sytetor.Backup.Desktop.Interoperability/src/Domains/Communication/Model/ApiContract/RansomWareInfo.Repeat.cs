/*
 * Ransomware data holding an id plus lists of safe and detected file extensions.
 */
using System.Collections.Generic;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract
{
    public class RansomWareInfo
    {
        public long Id { get; set; }
        public IEnumerable<string> SafeExtensions { get; set; }
        public IEnumerable<string> DetectedExtensions { get; set; }
    }
}
