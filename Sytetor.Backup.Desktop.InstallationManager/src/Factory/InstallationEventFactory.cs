/*
 * Gives the installation domain an event factory that adds nothing to the base EventFactory, so
 * any event creation comes entirely from that base class.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Factory;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Message;
using Sytetor.Backup.Desktop.Interoperability.Domains.Installation.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.Installation.Model;

namespace Sytetor.Backup.Desktop.InstallationManager.Factory
{
    public class InstallationEventFactory : EventFactory, IInstallationEventFactory
    {
        public InstallationEventFactory()
        {
        }
    }
}
