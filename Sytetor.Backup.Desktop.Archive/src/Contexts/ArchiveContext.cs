/*
 * Ties the archive domain's object, message and event factory interfaces to the shared context
 * base, handing it the Autofac lifetime scope.
 */
using Autofac;
using Sytetor.Backup.Desktop.Interoperability.Base.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Archive.Contexts;
using Sytetor.Backup.Desktop.Interoperability.Domains.Archive.Factories;

namespace Sytetor.Backup.Desktop.Archive.Contexts
{
    public class ArchiveContext : ContextBase<IArchiveObjectFactory, IArchiveMessageFactory, IArchiveEventFactory>, IArchiveContext
    {
        /// <summary>
        /// Adds no state or logic of its own; the scope goes unchanged to the base constructor.
        /// </summary>
        public ArchiveContext(ILifetimeScope leLifetimeScope) : base(leLifetimeScope)
        {
        }
    }
}
