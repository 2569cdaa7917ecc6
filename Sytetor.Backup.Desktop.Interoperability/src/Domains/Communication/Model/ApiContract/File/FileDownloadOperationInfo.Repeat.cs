/*
 * Pairs an operation's string Uuid with a numeric type id.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.File;

public class FileDownloadOperationInfo
{
    public string Uuid { get; set; }
    public int TypeId { get; set; }
}
