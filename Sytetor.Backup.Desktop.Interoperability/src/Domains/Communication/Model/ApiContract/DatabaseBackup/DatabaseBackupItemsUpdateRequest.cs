/*
 * Holds just a status id, keyed status_id, and an error message, with no item identity.
 */
using Newtonsoft.Json;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.DatabaseBackup;

public class DatabaseBackupItemsUpdateRequest
{
    [JsonProperty("status_id")]
    public long   StatusTypeId    { get; set; }
    public string    LastErrorMessage      { get; set; }
}
