/*
 * One installation of the desktop client. It stores the installation's cloud id and license cloud
 * id, user, platform, type, status, local user name and restore options such as the save-as folder
 * and whether to overwrite existing files.
 */
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Base;
using Sytetor.Backup.Desktop.Interoperability.Domains.Installation.Model;
using System.ComponentModel.DataAnnotations.Schema;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model
{
    public class Installation : BaseEntity<long>
    {
        /// <summary>
        /// CloudId identifies the installation itself, while LicenseCloudId refers to its license.
        /// These are two separate cloud keys.
        /// </summary>
        public long CloudId { get; set; }
        public long LicenseCloudId { get; set; }

        public string User { get; set; }
        public Platform Platform { get; set; }
        public InstallationType InstallationType { get; set; }
        public InstallationStatus InstallationStatus { get; set; }
        public string SaveAsFolder { get; set; }
        public bool OverwriteExistingFiles { get; set; }
        public string LocalUserName { get; set; }

        /// <summary>
        /// NotMapped, so Folders is never filled by EF Core. It holds only what run-time code
        /// assigns and is null until then.
        /// </summary>
        [NotMapped]
        public IEnumerable<Folder> Folders { get; set; }

    }
}
