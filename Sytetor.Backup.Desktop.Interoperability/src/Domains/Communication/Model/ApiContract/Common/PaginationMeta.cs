/*
 * Carries paging details for list responses; total and currentPage are mapped by key, while
 * PerPage and LastPage bind by their own names.
 */
using Newtonsoft.Json;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Common
{
    public class PaginationMeta
    {
        [JsonProperty("total")]
        public long TotalRecords { get; set; }

        [JsonProperty("currentPage")]
        public int Page { get; set; }
        public int PerPage { get; set; }
        public int LastPage { get; set; }        
    }
}
