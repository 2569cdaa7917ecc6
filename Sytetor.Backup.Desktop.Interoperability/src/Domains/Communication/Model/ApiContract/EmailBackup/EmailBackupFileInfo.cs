/*
 * Extends the shared file contract with a link to an email backup schedule item, carried both as
 * an id and as a nested object.
 */
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.File;
using Newtonsoft.Json;
using FileInfo = Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.File.FileInfo;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.EmailBackup
{
    public class EmailBackupFileInfo : FileInfo
    {
        /// <summary>
        /// Sent as "PstScheduleItemId" on the wire, and null when absent.
        /// </summary>
        [JsonProperty("PstScheduleItemId")]
        public long? ScheduleItemId { get; set; }
        /// <summary>
        /// Has no JsonProperty, and nothing here keeps it consistent with ScheduleItemId.
        /// </summary>
        public EmailBackupScheduleItemInfo ScheduleItem { get; set; }
    }
}
