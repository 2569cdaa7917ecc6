/*
 * Defines an AutoMapper profile whose constructor stores a factory for the shared context and then
 * runs ConfigureMappings. The context is created lazily by Initialize, which GetClientPolicy
 * depends on. A static predicate classifies database backup items by their parsed status and
 * server type.
 */
using AutoMapper;
using System;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;

namespace Sytetor.Backup.Desktop.Interoperability.TypeMappings
{
    public partial class CloudApiTypeMappingProfile: Profile
    {
        /// <summary>
        /// Null until Initialize runs, then created once and reused.
        /// </summary>
        private ICommonContext _commonContext;
        private readonly Func<ICommonContext> _contextFactory;
        public override string ProfileName => "CloudApiToInternalModelMappings";
        public CloudApiTypeMappingProfile(Func<ICommonContext> contextFactory)
        {
            _contextFactory = contextFactory;
            ConfigureMappings();
        }

        private void Initialize()
        {
            if (_commonContext == null)
            {
                _commonContext = _contextFactory.Invoke();
            }
        }

        /// <summary>
        /// Requires Initialize to have run first, otherwise _commonContext is null. Blocks the
        /// caller synchronously on the configuration service and returns the global configuration's
        /// client policy.
        /// </summary>
        private IClientPolicy GetClientPolicy()
        {
            _ =
                _commonContext.Services.ConfigurationService.GetDefaultGlobalConfigurationAsync(_commonContext.MessageFactory.CreateServiceRequest("")).ConfigureAwait(false)
                    .GetAwaiter().GetResult().Data.ClientPolicy;
            return _commonContext.Services.ConfigurationService.GetGlobalConfigurationAsync(_commonContext.MessageFactory.CreateServiceRequest("")).ConfigureAwait(false)
                .GetAwaiter().GetResult().Data.ClientPolicy;
        }

        /// <summary>
        /// Returns false when the status is missing or not an integer, for example "abc". For
        /// server type 6 only Successful counts. For any other server type, or one that is missing
        /// or not an integer, only LocalBackupCreated counts.
        /// </summary>
        public static bool IsPostDetectionEncryptionPush(DatabaseBackupItem source)
        {
            var statusType = source.StatusType?.Value;
            if (statusType is null || !int.TryParse(statusType, out var statusTypeValue)) return false;
            var status = (DatabaseBackupStatus) statusTypeValue;
            var serverTypeValue = source.DatabaseBackupTask?.ServerType?.Value;
            if (serverTypeValue is not null && int.TryParse(serverTypeValue, out var serverTypeInt) &&  serverTypeInt == 6)
            {
                return status == DatabaseBackupStatus.Successful;
            }
            return status == DatabaseBackupStatus.LocalBackupCreated;
        }
    }
}
