/*
 * Details of a share relation: id, uuid, name and email.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Share
{
    public class DetailedRelationInfo
    {
        public long Id { get; set; }
        public string Uuid { get; set; }
        public string Name { get; set; }
        public string Email { get; set; }
    }
}
