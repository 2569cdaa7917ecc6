/*
 * Links a share to a relation id and type, with optional detailed info.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Share
{
    public class RelationInfo
    {
        public long ShareId { get; set; }
        public long RelationId { get; set; }
        public string RelationType { get; set; }

        public DetailedRelationInfo Info { get; set; }
    }
}
