/*
 * A cloud status, held as an integer id and a name.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Status
{
    public class CloudStatusInfo
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }
}
