/*
 * One cloud version of a file: optional id, name, length, optional version date and number, and
 * its CloudStatus with a name derived on each read.
 */
using System;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Status;

namespace Sytetor.Backup.Desktop.APIService.Models.Common
{
    public class FileVersionDto
    {
        /// <summary>
        /// Id and VersionNumber are nullable, so a version entry may lack either one.
        /// </summary>
        public long? Id { get; set; }
        public string Name { get; set; }
        public long Length { get; set; }
        public DateTime? VersionDate { get; set; }
        public long? VersionNumber { get; set; }
        public CloudStatus Status { get; set; }
        public string StatusName => Status.ToString();
    }
}
