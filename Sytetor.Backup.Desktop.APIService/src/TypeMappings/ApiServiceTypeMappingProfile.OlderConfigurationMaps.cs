/*
 * Registers an AutoMapper conversion from the client policy DTO to the interoperability
 * ClientPolicy, turning each numeric speed limit and its unit into a bandwidth object built by the
 * shared object factory. The factory is reached through _commonContext when a mapping runs, not
 * when the profile is built, so that field must hold a context before any ClientPolicyDto is
 * mapped.
 */
using AutoMapper;
using Sytetor.Backup.Desktop.APIService.Models.Application;
using Sytetor.Backup.Desktop.APIService.Models.Common;
using Sytetor.Backup.Desktop.APIService.Models.Container;
using Sytetor.Backup.Desktop.APIService.Models.Container.CloudContainer;
using Sytetor.Backup.Desktop.APIService.Models.Container.LocalContainer;
using Sytetor.Backup.Desktop.APIService.Models.DatabaseBackup;
using Sytetor.Backup.Desktop.APIService.Models.EmailBackup;
using Sytetor.Backup.Desktop.APIService.Models.FileSystem;
using Sytetor.Backup.Desktop.APIService.Models.FolderBackup;
using Sytetor.Backup.Desktop.APIService.Models.Restore;
using Sytetor.Backup.Desktop.APIService.Models.Restore.Common;
using Sytetor.Backup.Desktop.APIService.Models.Restore.Database;
using Sytetor.Backup.Desktop.APIService.Models.Restore.Database.MsSqlMaxVersion;
using Sytetor.Backup.Desktop.APIService.Models.Restore.Email;
using Sytetor.Backup.Desktop.APIService.Models.Restore.Folder;
using Sytetor.Backup.Desktop.APIService.Models.Restore.MachineRecovery;
using Sytetor.Backup.Desktop.APIService.Models.Restore.MachineRecovery.Content;
using Sytetor.Backup.Desktop.APIService.Models.Restore.USN;
using Sytetor.Backup.Desktop.APIService.Models.Storage;
using Sytetor.Backup.Desktop.APIService.Models.USNBackup;
using Sytetor.Backup.Desktop.Interoperability.Base.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.EmailBackup.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Restore;
using Sytetor.Backup.Desktop.Interoperability.Domains.Restore.MachineRecovery;
using Sytetor.Backup.Desktop.Interoperability.Domains.Restore.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.USNBackup.Model;
using static Sytetor.Backup.Desktop.Interoperability.Domains.Common.Method;

namespace Sytetor.Backup.Desktop.APIService.TypeMappings
{
    /// <summary>
    /// Provides methods for mapping between interoperability shared objects and service object.
    /// </summary>
    public partial class ApiServiceTypeMappingProfile : Profile
    {
        /// <summary>
        /// Read only inside the MapFrom lambdas below, so a null value here surfaces only when a
        /// client policy is mapped.
        /// </summary>
        private ICommonContext _commonContext;

        #region Configuration Mappings
        /// <summary>
        /// AutoMapper instantiates Profile subclasses and runs this constructor once to record the
        /// maps; the recorded lambdas are invoked later for each mapped object.
        /// </summary>
        public ApiServiceTypeMappingProfile()
        {
            // Only the two bandwidth members are configured explicitly; the remaining ClientPolicy
            // members fall back to AutoMapper's default matching by name.
            CreateMap<ClientPolicyDto, ClientPolicy>()
               .ForMember(dest => dest.DownloadSpeedLimit, options =>
               {
                   // The first argument enables the limit only for a positive value: a limit of 0
                   // gives a disabled bandwidth, while 512 gives an enabled one of 512 in
                   // DownloadSpeedLimitUnit.
                   options.MapFrom(src => _commonContext.ObjectFactory.CreateBandwidth(
                       src.DownloadSpeedLimit > 0, (ulong)src.DownloadSpeedLimit,
                       src.DownloadSpeedLimitUnit));
               })
               .ForMember(dest => dest.UploadSpeedLimit, options =>
               {
                   // Built the same way as the download limit, from the upload value and
                   // UploadSpeedLimitUnit.
                   options.MapFrom(src => _commonContext.ObjectFactory.CreateBandwidth(
                       src.UploadSpeedLimit > 0, (ulong)src.UploadSpeedLimit,
                       src.UploadSpeedLimitUnit));
               });

        }
        #endregion
    }
}
