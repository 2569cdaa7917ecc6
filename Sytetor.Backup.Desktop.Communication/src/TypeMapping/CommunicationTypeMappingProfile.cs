/*
 * Registers the AutoMapper maps used by the communication code. HTTP response messages map to and
 * from API client responses, and local file records map to and from cloud file info. Policy folder
 * info, single or as a list, maps into the local folder configuration. The constructor registers
 * every map, so they exist as soon as the profile is added to a mapper configuration.
 */
using AutoMapper;
using Sytetor.Backup.Desktop.Communication.Component.ApiClient;
using System.Net.Http;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Policy;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;
using Folder = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.Folder;
using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;
using FileInfo = Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.File.FileInfo;

namespace Sytetor.Backup.Desktop.Communication.TypeMapping
{
    public class CommunicationTypeMappingProfile
        : Profile
    {
        public override string ProfileName => "CommunicationTypeMappingProfile";

        public CommunicationTypeMappingProfile()
        {
            ConfigureMappings();
        }

        private void ConfigureMappings()
        {
            // The open generic target lets one map serve every ApiClientResponse<T>. The five
            // named members are ignored, so they are not filled from the HttpResponseMessage and
            // must be set elsewhere, while other same-named members are copied by convention.
            // ReverseMap registers the opposite direction as well.
            CreateMap(typeof(HttpResponseMessage), typeof(ApiClientResponse<>))
                .ForMember("Data", options => options.Ignore())
                .ForMember("ErrorMessage", options => options.Ignore())
                .ForMember("ErrorException", options => options.Ignore())
                .ForMember("ResponseUri", options => options.Ignore())
                .ForMember("ApiRequestMessage", options => options.Ignore())
                .ReverseMap();

            // The file record the file API client sends and reads: the cloud's id is the local
            // file's CloudId; versions travel through the version client.
            CreateMap<File, FileInfo>(MemberList.None)
                .ForMember(info => info.Id, options => options.MapFrom(file => file.CloudId))
                .ForMember(info => info.Versions, options => options.Ignore())
                .ReverseMap()
                .ForMember(file => file.Id, options => options.Ignore())
                .ForMember(file => file.CloudId, options => options.MapFrom(info => info.Id));

            // A policy's folder list (PolicyApiClient.GetPolicyFoldersAsync) is the policy folders
            // configuration: each entry a policy folder at its path, a known folder with its path.
            CreateMap<PolicyFolderInfo, Folder>(MemberList.None)
                .ForMember(folder => folder.Id, options => options.Ignore())
                .ForMember(folder => folder.IsPolicyFolder, options => options.MapFrom(info => true))
                .ForMember(folder => folder.IsKnownFolder, options => options.MapFrom(info => info.KnownFolder != null))
                .ForMember(folder => folder.KnownFolderPath, options => options.MapFrom(info => info.KnownFolder == null ? null : info.KnownFolder.Path))
                .ForMember(folder => folder.Name, options => options.MapFrom(info => info.KnownFolder == null ? null : info.KnownFolder.Name));
            // Each list element is converted through the PolicyFolderInfo-to-Folder map above.
            // Every folder in the result therefore has IsPolicyFolder true, and an empty input
            // list yields an empty List.
            CreateMap<List<PolicyFolderInfo>, PolicyFolders>(MemberList.None)
                .ForMember(policyFolders => policyFolders.List, options => options.MapFrom(infos => infos));
        }
    }
}
