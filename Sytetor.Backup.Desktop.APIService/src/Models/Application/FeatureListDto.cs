/*
 * Bundles what the product offers on this machine: agent and installation features, licence items,
 * and organization and product details, including current and latest version strings and a contact
 * email.
 */
using System.Collections.Generic;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Installation.Model;

namespace Sytetor.Backup.Desktop.APIService.Models.Application
{
    public class FeatureListDto
    {
        /// <summary>
        /// These sequence and array properties stay null until assigned.
        /// </summary>
        public IEnumerable<ServiceFeature> AgentFeatures { get; set; }
        public IEnumerable<InstallationFeature> InstallationFeatures { get; set; }
        public LicenseItem[] Licenses { get; set; }
        public string OrganizationName { get; set; }
        public string ProductName { get; set; }
        public string ProductVersion { get; set; }
        public string LatestProductVersion { get; set; }
        public string ContactEmail { get; set; }
    }
}
