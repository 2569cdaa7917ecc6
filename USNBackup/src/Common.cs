/*
 * Defines two data shapes: a response whose four string fields are read from and written to
 * snake_case JSON keys through Newtonsoft attributes, and a plain struct of entropy measurements
 * with a flag.
 */
using Newtonsoft.Json;

namespace USNBackup
{
    public class PrepareSQLResponse
    {
        [JsonProperty("operation_id")]
        public string operation_id { get; set; }

        /// <summary>
        /// This byte count is typed as a string, so callers must parse it before doing any
        /// arithmetic with it.
        /// </summary>
        [JsonProperty("bytes_to_write_on_disk")]
        public string bytes_to_write_on_disk { get; set; }

        [JsonProperty("file_name")]
        public string file_name { get; set; }

        [JsonProperty("internal_chain_guid")]
        public string internal_chain_guid { get; set; }
    }

    public struct EntropyStats
    {
        public float Entropy;
        public float Uniformity;
        public float ZeroFraction;
        public bool WouldFlagEncrypted;
    }
}
