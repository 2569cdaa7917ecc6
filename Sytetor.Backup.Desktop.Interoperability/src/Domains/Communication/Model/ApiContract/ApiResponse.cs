namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract
{
    /// <summary>
    /// A standard API response with data.
    /// </summary>
    /// <typeparam name="T">Data object type</typeparam>
    public class ApiResponse<T>
    {
        /// <summary>
        /// Type of response data.
        /// </summary>
        public T Data { get; set; }
    }

    /// <summary>
    /// A standard API response with data and meta.
    /// </summary>
    /// <typeparam name="TData">Data object type</typeparam>
    /// <typeparam name="TMeta">Meta object type</typeparam>
    public class ApiResponse<TData, TMeta> : ApiResponse<TData>
    {
        /// <summary>
        /// Type of response meta.
        /// </summary>
        public TMeta Meta { get; set; }
    }
}
