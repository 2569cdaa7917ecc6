/*
 * Holds paging metadata: the total and current page map to fixed JSON keys, while the other fields
 * follow the serializer's naming.
 */
using Newtonsoft.Json;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Common;

public class PaginationMeta
{
    [JsonProperty("total")]
    public long TotalRecords { get; set; }

    [JsonProperty("currentPage")]

    public int Page { get; set; }
    public int PerPage { get; set; }
    public int LastPage { get; set; }
}
