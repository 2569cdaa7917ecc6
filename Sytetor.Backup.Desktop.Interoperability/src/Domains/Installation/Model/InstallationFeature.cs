/*
 * Groups a platform with the number of installations it allows and the installations recorded for
 * it.
 */
using System.Collections.Generic;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Installation.Model
{
    public class InstallationFeature
    {
        public Platform Platform { get; set; }

        public int NumberOfAllowedInstallations { get; set; }

        /// <summary>
        /// The type is written in full because Installation is also a segment of this namespace,
        /// where the short name would not resolve to the model.
        /// </summary>
        public IEnumerable<Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.Installation> Installations { get; set; }
    }
}
