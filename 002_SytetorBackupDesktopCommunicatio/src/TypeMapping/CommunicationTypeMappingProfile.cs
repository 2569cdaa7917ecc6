using AutoMapper;
using Sytetor.Backup.Desktop.Communication.Component.ApiClient;
using System.Net.Http;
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
            // Open generic map, so it applies to every ApiClientResponse type argument. Listed
            // members have no counterpart on HttpResponseMessage and are ignored; the reverse map
            // inherits the same configuration.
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
        }
    }
}
