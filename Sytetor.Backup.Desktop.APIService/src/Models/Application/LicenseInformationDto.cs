/*
 * Aggregates licence data for a user: an optional expiry date, total and used quota, and a
 * per-item breakdown as LicenseUsageDto entries.
 */
using System;
using System.Collections.Generic;

namespace Sytetor.Backup.Desktop.APIService.Models.Application
{
    public class LicenseInformationDto
    {
        public string Username { get; set; }
        public DateTime? ExpireDate { get; set; }
        public long TotalQuota { get; set; }
        public long QuotaUsed { get; set; }
        public IEnumerable<LicenseUsageDto> LicenseUsages { get; set; }
    }
}
