/*
 * A known folder definition: id, name, path, the operating systems it applies to, and creation and
 * update times.
 */
using System;
using System.Collections.Generic;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Policy
{
    public class KnownFolderInfo
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public string Path { get; set; }
        public IEnumerable<string> OperatingSystem { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
    }
}
