/*
 * Wraps a LicenseProvider value and also exposes its enum name, derived on each read, so
 * serialized output is readable.
 */
using Sytetor.Backup.Desktop.Interoperability.Domains.Integration.Model;

namespace Sytetor.Backup.Desktop.APIService.Models.Application
{
    public class LicenseProviderDto
    {
        public LicenseProvider LicenseProvider { get; set; }
        public string LicenseProviderName => LicenseProvider.ToString();
        
    }
}
