/*
 * Relation type plus an array of relation ids for a share.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Share
{
    public class ShareRelationRequestInfo
    {
        public string RelationType { get; set; }
        public long[] RelationId { get; set; }
    }
}
