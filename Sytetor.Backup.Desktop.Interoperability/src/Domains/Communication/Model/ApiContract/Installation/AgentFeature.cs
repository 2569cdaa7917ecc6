/*
 * A per-feature enable flag with a quota and the amount used, both as longs.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Installation;

public class AgentFeature
{

    public bool Enabled { get; set; }
    public long Quota { get; set; }
    public long Used { get; set; }
}
