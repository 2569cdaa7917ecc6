/*
 * Exposes the shared ServiceMessageFactory under the archive domain's message factory interface;
 * the empty constructor adds nothing.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Archive.Factories;

namespace Sytetor.Backup.Desktop.Archive.Factories
{
    public class ArchiveMessageFactory : ServiceMessageFactory, IArchiveMessageFactory
    {
        public ArchiveMessageFactory()
        {
        }
    }
}
