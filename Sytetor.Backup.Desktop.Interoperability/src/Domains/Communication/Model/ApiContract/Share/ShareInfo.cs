/*
 * A share record: identity, description, payload, type, status, creator and timestamps, plus the
 * shared item and its relations. ExpiredAt and DeletedAt are non-nullable, so a missing value
 * leaves DateTime's default instead of null.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Share
{
    public class ShareInfo
    {
        public long Id { get; set; }
        public string Uuid { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public long Payload { get; set; }
        public string Type { get; set; }
        public string Status { get; set; }
        public long CreatedBy { get; set; }
        public DateTime ExpiredAt { get; set; }
        public DateTime DeletedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
        public DateTime CreatedAt { get; set; }
        public ShareItemInfo Item { get; set; }
        public IEnumerable<RelationInfo> Relations { get; set; }
    }
}
