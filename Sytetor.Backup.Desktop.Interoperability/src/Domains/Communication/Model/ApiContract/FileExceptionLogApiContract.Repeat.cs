/*
 * Snake_case contract for one file exception log entry: exception id, path, type and count.
 */
using Sytetor.Backup.Desktop.Interoperability.Domains.FileException.Model;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract
{
    public class FileExceptionLogApiContract
    {
        public long file_exception_id { get; set; }
        public string path { get; set; }
        public int type { get; set; }
        public int count { get; set; }      
    }
}
