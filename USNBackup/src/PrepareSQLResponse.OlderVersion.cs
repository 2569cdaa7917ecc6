/*
 * Holds the fields of a prepare-SQL reply; Newtonsoft.Json maps each snake_case key onto the
 * same-named property, all kept as strings.
 */
using Newtonsoft.Json;

namespace USNBackup
{
    public class PrepareSQLResponse
    {
        [JsonProperty("operation_id")]
        public string operation_id { get; set; }

        [JsonProperty("bytes_to_write_on_disk")]
        public string bytes_to_write_on_disk { get; set; }

        [JsonProperty("file_name")]
        public string file_name { get; set; }

        [JsonProperty("internal_chain_guid")]
        public string internal_chain_guid { get; set; }
    }

}
