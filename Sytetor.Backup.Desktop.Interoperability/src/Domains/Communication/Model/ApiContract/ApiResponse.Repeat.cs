/*
 * Generic response envelope with a Data payload; the two-parameter subclass adds a typed Meta
 * section.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract
{
    public class ApiResponse<T>
    {
        public T Data { get; set; }
    }
    public class ApiResponse<TData, TMeta> : ApiResponse<TData>
    {
        public TMeta Meta { get; set; }
    }
}
