/*
 * Data for finalizing a multipart upload. OperationId is marked JsonIgnore and stays out of the
 * JSON, while the upload id and the part map are sent.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Stream
{
    public class FinalizeUploadInfo
    {
        [JsonIgnore]
        public string OperationId { get; set; }
        public string UploadId { get; set; }
        /// <summary>
        /// Keyed by integer part number, with a string value for each part.
        /// </summary>
        public Dictionary<int, string> PartsInfo { get; set; }
    }
}
