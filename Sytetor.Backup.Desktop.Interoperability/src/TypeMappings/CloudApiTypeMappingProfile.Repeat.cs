/*
 * Configures the cloud-API-to-internal-model mappings when the profile is constructed, and gets a
 * shared context from a factory only when Initialize runs. That context is then used to read the
 * client policy synchronously from the configuration service. Initialize must run before
 * GetClientPolicy.
 */
namespace Sytetor.Backup.Desktop.Interoperability.TypeMappings
{
    using System;
    using System.Threading;
    using AutoMapper;
    using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Context;
    using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;

    public partial class CloudApiTypeMappingProfile : Profile
    {
        #region Fields

        /// <summary>
        /// Null until Initialize runs; after that, every policy lookup reuses it.
        /// </summary>
        private ICommonContext _commonContext;

        private readonly Func<ICommonContext> _contextFactory;

        #endregion Fields

        #region Properties

        public override string ProfileName => "CloudApiToInternalModelMappings";

        #endregion Properties

        #region Constructors

        public CloudApiTypeMappingProfile(Func<ICommonContext> contextFactory)
        {
            _contextFactory = contextFactory;

            ConfigureMappings();
        }

        #endregion Constructors

        #region Methods

        /// <summary>
        /// Calls the factory at most once; later calls keep the first context.
        /// </summary>
        private void Initialize()
        {
            if (_commonContext == null)
            {
                _commonContext = _contextFactory();
            }
        }

        private IClientPolicy GetClientPolicy()
        {
            _ = _commonContext.Services.ConfigurationService.GetDefaultGlobalConfigurationAsync(_commonContext.MessageFactory.CreateServiceRequest("", CancellationToken.None)).ConfigureAwait(false).GetAwaiter().GetResult().Data.ClientPolicy;

            // Blocks the calling thread until the async call finishes, then returns the
            // ClientPolicy from the response's Data.
            return _commonContext.Services.ConfigurationService.GetGlobalConfigurationAsync(_commonContext.MessageFactory.CreateServiceRequest("", CancellationToken.None)).ConfigureAwait(false).GetAwaiter().GetResult().Data.ClientPolicy;
        }

        #endregion Methods
    }
}
