using AutoMapper;
using Sytetor.Backup.Desktop.Communication.Component.ApiClient;
using System.Net.Http;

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
        }
    }
}
