/*
 * Describes one licence in detail: name, type, start and expiry dates, quota, status with its
 * derived name, and remaining days.
 */
using System;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;

namespace Sytetor.Backup.Desktop.APIService.Models.Application
{
    public class DetailedLicenseInformationDto
    {
        public string Name { get; set; }
        public string Type { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime ExpireDate { get; set; }
        public long Quota { get; set; }
        public LicenseStatus Status { get; set; }
        public string StatusName => Status.ToString();
        /// <summary>
        /// Stored on its own; it is not computed from ExpireDate within this class.
        /// </summary>
        public int RemainingDays { get; set; }
    }
}
