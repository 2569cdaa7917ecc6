/*
 * Builds the monitored-files instant-backup extension filter from organizational settings by
 * flattening nested setting items into dotted extensions, creating a whitelist when any extension
 * is found and a blacklist otherwise.
 */
using Autofac;
using AutoMapper;
using AutoMapper.Configuration.Conventions;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Filter;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Organization;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;
using System.Linq;

namespace Sytetor.Backup.Desktop.Interoperability.TypeMappings
{
    public partial class CloudApiTypeMappingProfile : Profile
    {
        /// <summary>
        /// Monitored Files Instant Backup Filter.
        /// </summary>
        private IExtensionFilter MonitoredFilesInstantBackupExtensionFilter(OrganizationalSettingsInfo source, MonitoredFilesBackupSettings destination)
        {
            // Each item is read dynamically; items whose name is null or whitespace are dropped,
            // and the rest are trimmed of spaces and dots, then prefixed with a dot, so " .pdf. "
            // becomes ".pdf". A null source or null extension list leaves the array null.
            var extensions = source?.InstantBackupExtensions?
                .SelectMany(innerArray => innerArray
                    .Where(item => !string.IsNullOrWhiteSpace(((dynamic)item)?.name?.Value as string))
                    .Select(item => string.Format(".{0}", (object)((dynamic)item).name.Value.Trim(' ', '.'))))
                .ToArray();

            // Null and empty results are treated alike: both fall back to a blacklist created
            // without an extension list.
            if (extensions != null && extensions.Length > 0)
                return _commonContext.ObjectFactory.CreateExtensionFilter(
                    "Monitored Files Instant Backup Extension Filter", Base.Filter.FilterMode.WhiteList, extensions);
            else
                return _commonContext.ObjectFactory.CreateExtensionFilter(
                    "Monitored Files Instant Backup Extension Filter", Base.Filter.FilterMode.BlackList);
        }
    }
}
