/*
 * Describes one license entry. License.GetActiveLicenseByLicenseType filters these entries by
 * Status, LicenseType and ExpireDate, and an entry with a null ExpireDate never passes that
 * filter.
 */
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;
using System;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model
{
    public class LicenseItem
    {
        public long CloudId { get; set; }
        public bool AutoRenewal { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime? ExpireDate { get; set; }
        public bool IsDemo { get; set; }
        public string Name { get; set; }
        public LicenseType LicenseType { get; set; }
        public long Quota { get; set; }
        public LicenseStatus Status { get; set; }
        
    }
}
