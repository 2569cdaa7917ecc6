/*
 * Describes a named API status record with its numeric id and its creation and update timestamps.
 */
using System;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Common
{
    public class ApiModelStatus
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
    }
}
