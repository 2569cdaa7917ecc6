/*
 * Builds Installation model objects for the installation domain on top of the shared ObjectFactory
 * base.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Installation.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.Installation.Model;

namespace Sytetor.Backup.Desktop.InstallationManager.Factory
{
    public class InstallationObjectFactory : ObjectFactory, IInstallationObjectFactory
    {
        /// <summary>
        /// Copies each argument into the matching property of a new Installation; no value is
        /// checked, so a null user or a zero cloud id is stored as given.
        /// </summary>
        public Installation CreateInstallation(Platform platform, InstallationType installationType, long cloudId, string user,
            long licenseCloudId, InstallationStatus installationStatus)
        {
            return new Installation()
            {
                Platform = platform,
                InstallationType = installationType,
                CloudId = cloudId,
                User = user,
                LicenseCloudId = licenseCloudId,
                InstallationStatus = installationStatus
            };
        }
    }
}
