/*
 * Models an installation as read from the API, with its status record, its folders and audit
 * fields.
 */
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Common;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Folder;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Collections.Generic;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Installation
{
    public class InstallationInfo
    {
        public long Id { get; set; }
        public Guid Uuid { get; set; }
        public ApiModelStatus Status { get; set; }
        /// <summary>
        /// Null when the response omits folders.
        /// </summary>
        public IEnumerable<FolderInfo> Folders { get; set; }
        public long CreatedBy { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
        /// <summary>
        /// Not nullable: a missing key leaves DateTime.MinValue, and a JSON null cannot convert to
        /// DateTime under Newtonsoft's default settings.
        /// </summary>
        public DateTime DeletedAt { get; set; }
    }
}
