/*
 * Input for creating a share of an item by its id and type. Description, expiry date and the
 * relation fields are optional and start null.
 */
using System;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Share.Models
{
    public class SharingRequest
    {
        public string Name { get; set; }

        public string Description { get; set; } = null;

        public string Type { get; set; }

        public DateTime? ExpireDate { get; set; } = null;

        public long ItemId { get; set; }

        public string ItemType { get; set; }

        public string RelationType { get; set; } = null;

        public long[] RelationId { get; set; } = null;
    }
}
