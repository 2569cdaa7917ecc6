/*
 * Payload for creating a share: name, description, type, optional expiry, the item, and the
 * relation type and relation ids.
 */
using System;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Share
{
    public class ShareRequestInfo
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string Type { get; set; }
        public DateTime? ExpiredAt { get; set; }
        public long ItemId { get; set; }
        public string ItemType { get; set; }
        public string RelationType { get; set; }
        public long[] RelationId { get; set; }
    }
}
