/*
 * Same shape as AgentFeature: an enable flag with quota and used amounts.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.License;

public class LicenseFeatureItemInfo
{

    public bool Enabled { get; set; }
    public long Quota { get; set; }
    public long Used { get; set; }

}
