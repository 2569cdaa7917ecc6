/*
 * Groups AgentFeature entries; the file and pst keys feed properties named Folder and Email.
 */
using Newtonsoft.Json;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Installation;

public class AgentFeatures
{
    [JsonProperty("file")]
    public AgentFeature Folder { get; set; }

    [JsonProperty("pst")]
    public AgentFeature Email { get; set; }
    public AgentFeature Sql { get; set; }
    public AgentFeature Archive { get; set; }
}
