/*
 * Per-OS installation features: each of MacOs, Linux and Windows holds a Max count and a list of
 * installations.
 */
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Common;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Helper;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Collections.Generic;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Installation
{
    public class InstallationFeatures
    {
        public InstallationFeature MacOs { get; set; }
        public InstallationFeature Linux { get; set; }
        public InstallationFeature Windows { get; set; }
    }

    public class InstallationFeature
    {
        /// <summary>
        /// An int that defaults to 0 when the key is absent.
        /// </summary>
        public int Max { get; set; }
        public IEnumerable<InstallationInfo> Installations { get; set; }
    }
}
