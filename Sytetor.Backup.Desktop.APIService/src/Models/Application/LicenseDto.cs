/*
 * Summarizes one licence: its type, expiry date, quota against usage, and whether it is in use.
 */
using System;

namespace Sytetor.Backup.Desktop.APIService.Models.Application
{
    public class LicenseDto
    {
        public string LicenseType { get; set; }
        public DateTime ExpireDate { get; set; }
        public long Quota { get; set; }
        public long Usage { get; set; }
        public bool IsInUse { get; set; }
    }
}
