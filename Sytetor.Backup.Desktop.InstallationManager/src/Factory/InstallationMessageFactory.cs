/*
 * Exposes the shared ServiceMessageFactory under the installation domain's
 * IInstallationMessageFactory contract, so installation code depends only on its domain interface.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.Factory;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Activity;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Message;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Installation.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.Installation.Model;

namespace Sytetor.Backup.Desktop.InstallationManager.Factory
{
    /// <summary>
    /// Adds no members, so every message built through IInstallationMessageFactory comes from
    /// ServiceMessageFactory.
    /// </summary>
    public class InstallationMessageFactory : ServiceMessageFactory, IInstallationMessageFactory
    {
        /// <summary>
        /// The empty body means any setup comes from the parameterless base constructor, which C#
        /// runs implicitly before this one.
        /// </summary>
        public InstallationMessageFactory()
        {
        }
    }
}
