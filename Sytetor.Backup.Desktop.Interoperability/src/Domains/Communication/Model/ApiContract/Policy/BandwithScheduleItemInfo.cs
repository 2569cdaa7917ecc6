/*
 * One bandwidth schedule entry: a start and end time, a speed-limit switch for each direction, and
 * the upload and download bandwidth values. The snake_case names come from System.Text.Json
 * attributes, so they apply only when that serializer is used.
 */
using System.Text.Json.Serialization;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Policy
{
    public class BandwithScheduleItemInfo
    {
        [JsonPropertyName("start_time")]
        public short StartTime { get; set; }
        [JsonPropertyName("end_time")]
        public short EndTime { get; set; }
        [JsonPropertyName("upload_val")]
        public SpeedLimitSwitch UploadVal { get; set; }
        [JsonPropertyName("download_val")]
        public SpeedLimitSwitch DownloadVal { get; set; }
        [JsonPropertyName("upload_bandwidth")]
        public ulong UploadBandwidth { get; set; }
        [JsonPropertyName("download_bandwidth")]
        public ulong DownloadBandwidth { get; set; }
    }
}
