/*
 * Describes an email backup file sent to the API; ScheduleItemId goes out under PstScheduleItemId
 * and is nullable, so a file need not name a schedule item.
 */
using Newtonsoft.Json;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.EmailBackup
{
    public class EmailBackupFileRequestInfo
    {
        public string Name { get; set; }
        public long Length { get; set; }
        public long RealLength { get; set; }
        public string Path { get; set; }
        [JsonProperty("PstScheduleItemId")]
        public long? ScheduleItemId { get; set; }
    }
}
