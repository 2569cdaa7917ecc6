/*
 * Ransomware record keyed by Id with two string sequences: extensions listed as safe and
 * extensions that were detected.
 */
using System.Collections.Generic;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Installation;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract
{
    public class RansomWareInfo
    {
        public long Id { get; set; }

        public IEnumerable<string> SafeExtensions { get; set; }

        public IEnumerable<string> DetectedExtensions { get; set; }
    }
}
