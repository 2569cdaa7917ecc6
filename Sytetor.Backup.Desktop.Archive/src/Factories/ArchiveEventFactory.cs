/*
 * Exposes the shared EventFactory under the archive domain's event factory interface, adding no
 * members.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.Archive.Factories;

namespace Sytetor.Backup.Desktop.Archive.Factories
{
    public class ArchiveEventFactory : EventFactory, IArchiveEventFactory
    {
        public ArchiveEventFactory()
        {
        }
    }
}
