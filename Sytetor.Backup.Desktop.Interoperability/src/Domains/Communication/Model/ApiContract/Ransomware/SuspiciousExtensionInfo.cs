/*
 * An extension name with a description; RecognizedExtensionInfo builds on it.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Ransomware
{
    public class SuspiciousExtensionInfo
    {
        public string Name { get; set; }
        public string Description { get; set; }
    }
}
