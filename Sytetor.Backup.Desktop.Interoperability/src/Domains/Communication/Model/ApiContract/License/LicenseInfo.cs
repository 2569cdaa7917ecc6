/*
 * License summary: feature quotas, individual licenses, a has-license flag, bucket status and
 * expiry, remaining quota, tolerance rate and whether file creation is allowed.
 */
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.License;

public class LicenseInfo
{
    public LicenseFeatureInfo Features { get; set; }
    public IEnumerable<LicenseItemInfo> Licenses { get; set; }
    
    public bool HasLicense { get; set; }
    public BucketStatus BucketStatus { get; set; }
    public DateTime? BucketExpireAt { get; set; }
    public long Quota { get; set; }
    public long RemainQuota { get; set; }
    public long ToleranceRate { get; set; }
    public bool CanCreateFile { get; set; }
    
}
