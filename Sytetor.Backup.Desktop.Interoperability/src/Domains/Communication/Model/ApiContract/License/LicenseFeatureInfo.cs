/*
 * Totals for used and allowed quota, with separate enable and quota entries for file, pst and sql.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.License;

public class LicenseFeatureInfo
{

    public long TotalUsed { get; set; }
    public long TotalQuota { get; set; }

    public LicenseFeatureItemInfo File { get; set; }
    public LicenseFeatureItemInfo Pst { get; set; }
    public LicenseFeatureItemInfo Sql { get; set; }
}
