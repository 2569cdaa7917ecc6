using Autofac;
using Sytetor.Backup.Desktop.Interoperability.Base.Context;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component.Utility;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.EmailBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.EmailBackup.Factory;

namespace Sytetor.Backup.Desktop.EmailBackup.Context
{
    /// <summary>
    /// This context for Email Backup domain.
    /// </summary>
    public class EmailBackupContext : ContextBase<IEmailBackupObjectFactory, IEmailBackupMessageFactory, IEmailBackupEventFactory>, IEmailBackupContext
    {
        #region Constructor

        /// <summary>
        /// Constructor for Email Backup context.
        /// </summary>
        /// <param name="lifetimeScope">The lifetimeScope.</param>
        public EmailBackupContext(ILifetimeScope lifetimeScope) : base(lifetimeScope)
        {
        }
        #endregion Constructor
    }
}
