/*
 * Declares a factory that builds an Installation data-access record from a platform, an
 * installation type, cloud and license cloud ids, a user string and a status.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Installation.Model;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Installation.Factory;

public interface IInstallationObjectFactory : IObjectFactory
{
    /// <summary>
    /// The type is fully qualified because, inside this namespace, the bare name Installation
    /// resolves to the Domains.Installation namespace.
    /// </summary>
    Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.Installation CreateInstallation(Platform platform, InstallationType installationType, long cloudId, string user, long licenseCloudId, InstallationStatus installationStatus);
}
