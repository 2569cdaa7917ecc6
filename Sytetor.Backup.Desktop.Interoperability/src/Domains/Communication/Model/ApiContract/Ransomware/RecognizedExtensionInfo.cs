/*
 * A suspicious extension tied to an id, an installation and a ransomware extension type.
 */
using System;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Ransomware
{
    public class RecognizedExtensionInfo : SuspiciousExtensionInfo
    {
        public long Id { get; set; }
        public long InstallationId { get; set; }
        public RansomWareExtensionType Type { get; set; }
    }
}
