/*
 * Keeps license state: feature usage, a list of license items, bucket status and expiry, quota
 * figures and download paths. ApplyInternal copies most of these onto the current instance.
 * GetActiveLicenseByLicenseType picks, from the stored items, the usable license of one type with
 * the latest expiry.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Configuration;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Interaction.TopicKeyStore;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model
{
    public class License : ConfigurationObject<License>
    {
        public LicenseFeatures Features { get; set; }

        public IEnumerable<LicenseItem> Licenses { get; set; }

        public bool HasLicense { get; set; }

        public BucketStatus BucketStatus { get; set; }

        public DateTime? BucketExpireDate { get; set; }

        public long Quota { get; set; }

        public long RemainingQuota { get; set; }

        public int ToleranceRate { get; set; }
        public bool BackupsAllowed { get; set; }
        public string DownloadPath_x86 { get; set; }
        public string DownloadPath_x64 { get; set; }

        public override ConfigurationCategory Category
        {
            get
            {
                return ConfigurationCategory.ServiceLicense;
            }
        }

        public override ConfigurationTopic UpdateEventTopicKey
        {
            get
            {
                return ConfigurationTopic.ServiceLicenseUpdated;
            }
        }

        /// <summary>
        /// DownloadPath_x86 and DownloadPath_x64 are not copied, so they keep their earlier values
        /// through an apply. Licenses and Features are assigned by reference, not duplicated.
        /// </summary>
        protected override bool ApplyInternal(License newConfiguration, out string resultMessage)
        {
            Features = newConfiguration.Features;
            Licenses = newConfiguration.Licenses;
            HasLicense = newConfiguration.HasLicense;
            BucketStatus = newConfiguration.BucketStatus;
            BucketExpireDate = newConfiguration.BucketExpireDate;
            Quota = newConfiguration.Quota;
            RemainingQuota = newConfiguration.RemainingQuota;
            ToleranceRate = newConfiguration.ToleranceRate;
            BackupsAllowed = newConfiguration.BackupsAllowed;
            return base.ApplyInternal(newConfiguration, out resultMessage);
        }

        /// <summary>
        /// The bucket checks sit inside the per-item predicate, so an inactive or expired bucket
        /// filters out every item. Comparing a null DateTime? with DateTime.Now gives false, so a
        /// missing bucket or license expiry date never qualifies. For example, two active licenses
        /// of the requested type that expire in 10 and 40 days yield the 40-day one. If Licenses is
        /// null, the ?. operator returns null.
        /// </summary>
        public LicenseItem GetActiveLicenseByLicenseType(LicenseType licenseType)
        {
            return Licenses?
                .Where((license) => BucketStatus == BucketStatus.Active &&
                            BucketExpireDate > DateTime.Now &&
                            license.Status == LicenseStatus.Active &&
                            license.ExpireDate > DateTime.Now &&
                            license.LicenseType == licenseType)
                .MaxBy((license) => license.ExpireDate);
        }
    }
}
