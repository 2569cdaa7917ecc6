/*
 * Reports the installation type and operating system as two strings, each bound by its own name.
 */
using Newtonsoft.Json;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Installation
{
    public class InstallationReport
    {
        public string InstallationType { get; set; }
        public string OperatingSystem { get; set; }
    }
}
