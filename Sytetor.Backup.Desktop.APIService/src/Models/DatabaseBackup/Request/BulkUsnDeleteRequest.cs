/*
 * Holds the ids of the records to delete in one bulk request.
 */
using System.Collections.Generic;

namespace Sytetor.Backup.Desktop.APIService.Models.DatabaseBackup.Request
{
    public class BulkUsnDeleteRequest
    {
        public List<long> IdList { get; set; }
    }
}
