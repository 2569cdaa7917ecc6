/*
 * The item attached to a share. The JSON key item fills FileInfo, whose type is the contract's
 * File.FileInfo and not System.IO.FileInfo.
 */
using Newtonsoft.Json;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Share
{
    public class ShareItemInfo
    {
        public long ShareId { get; set; }
        public long ItemId { get; set; }
        public string ItemType { get; set; }
        [JsonProperty("item")]
        public File.FileInfo FileInfo { get; set; }
    }
}
