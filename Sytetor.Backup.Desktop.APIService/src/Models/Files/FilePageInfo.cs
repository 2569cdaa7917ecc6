/*
 * One page of data-access File entities with its PaginationInfo; the using alias pins the name
 * File to that model type.
 */
using System.Collections.Generic;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;

namespace Sytetor.Backup.Desktop.APIService.Models.Files
{
    public class FilePageInfo
    {
        public IEnumerable<File> Files { get; set; }
        public PaginationInfo PaginationInfo { get; set; }
    }

}
