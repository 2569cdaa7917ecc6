namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract
{
    public class FileSystemItemInfo
    {

    }
}
