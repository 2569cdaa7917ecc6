/*
 * JSON shape with four string fields mapped by Newtonsoft.Json to snake_case keys;
 * bytes_to_write_on_disk is held as a string, not a number.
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
