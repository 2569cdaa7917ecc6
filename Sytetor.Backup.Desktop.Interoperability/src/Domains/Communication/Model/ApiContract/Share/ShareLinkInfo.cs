/*
 * Holds a single share link string.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Share
{
    public class ShareLinkInfo
    {
        public string Link { get; set; }
    }
}
