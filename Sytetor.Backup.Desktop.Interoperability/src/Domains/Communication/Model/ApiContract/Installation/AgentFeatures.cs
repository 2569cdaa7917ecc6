/*
 * Per-feature agent settings keyed in JSON as file, pst, sql and archive; file maps to Folder and
 * pst to Email, while Sql and Archive bind by their own names.
 */
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Helper;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Installation
{
    public class AgentFeatures
    {
        [JsonProperty("file")]
        public AgentFeature Folder { get; set; }
        [JsonProperty("pst")]
        public AgentFeature Email { get; set; }
        public AgentFeature Sql { get; set; }
        public AgentFeature Archive { get; set; }
    }
}
