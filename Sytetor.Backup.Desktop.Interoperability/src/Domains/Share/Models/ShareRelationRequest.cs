/*
 * Links a share id to a relation type and relation ids, both of which stay null unless they are
 * set.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.Share.Models
{
    public class ShareRelationRequest
    {
        public long ShareId { get; set; }

        public string RelationType { get; set; } = null;

        public long[] RelationId { get; set; } = null;
    }
}
