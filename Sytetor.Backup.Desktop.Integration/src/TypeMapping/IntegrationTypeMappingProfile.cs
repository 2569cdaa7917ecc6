/*
 * Defines AutoMapper maps that turn a licensing query into Logo license verification or activation
 * requests, and a Logo verification result into LicensingInfo. The constructor builds every map,
 * so the profile is complete once it is created. Only the verification request map also runs in
 * reverse.
 */
using AutoMapper;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Integration.Model;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using System.Collections.Generic;
using System.Net;

namespace Sytetor.Backup.Desktop.Integration.TypeMapping
{
    public class IntegrationTypeMappingProfile : Profile
    {
        /// <summary>
        /// ProfileName is the runtime class name, so a subclass would report its own name.
        /// </summary>
        public override string ProfileName => GetType().Name;

        public IntegrationTypeMappingProfile() => ConfigureMappings();

        private void ConfigureMappings()
        {
            // LicenseMasterKey becomes ProductKey, and LicenseSecondaryKey goes through
            // ToNullIfEmpty before it becomes ComLicense; ReverseMap lets a verification request
            // map back to a LicensingQuery.
            CreateMap<LicensingQuery, LogoLicenseVerificationRequest>()
                   .ForMember(destination => destination.ProductKey, options => options.MapFrom(source => source.LicenseMasterKey))
                                  .ForMember(destination => destination.ComLicense, options => options.MapFrom(source => source.LicenseSecondaryKey.ToNullIfEmpty()))
                                                 .ReverseMap();

            // Each member is read from the query's AdditionalData by key, so that collection has
            // to supply Name, Surname, EmailAddress and Token entries for this map to fill the
            // request.
            CreateMap<LicensingQuery, LogoLicenseActivationRequest>()
                .ForMember(destination => destination.Name, options => options.MapFrom(source => source.AdditionalData["Name"]))
                .ForMember(destination => destination.Surname, options => options.MapFrom(source => source.AdditionalData["Surname"]))
                .ForMember(destination => destination.EmailAddress, options => options.MapFrom(source => source.AdditionalData["EmailAddress"]))
                .ForMember(destination => destination.Token, options => options.MapFrom(source => source.AdditionalData["Token"]));

            // Every result is tagged with the Logo provider whatever its content. StatusCode is
            // copied as an int and also chooses LicensingStatus: for example 200 gives Ok, 103
            // gives HasActivationRequiredLicense and 404 gives VerificationFailed.
            CreateMap<LogoLicenseVerificationResult, LicensingInfo>()
                         .ForMember(destination => destination.LicenseProvider, options => options.MapFrom(source => LicenseProvider.Logo))
                                 .ForMember(destination => destination.StatusCode, options => options.MapFrom<int>(source => source.StatusCode))
                                                 .ForMember(destination => destination.LicensingStatus, options => options.MapFrom(
                                                                (source, destination) =>
                                                                {
                                                                    // Only OK maps to Ok; 103, 76 and 300 have
                                                                    // their own cases, and any other code, including
                                                                    // 300, falls back to VerificationFailed.
                                                                    return source.StatusCode switch
                                                                    {
                                                                        (int)HttpStatusCode.OK => LicensingStatus.Ok,
                                                                        103 => LicensingStatus.HasActivationRequiredLicense,
                                                                        76 => LicensingStatus.NoLicense,
                                                                        300 => LicensingStatus.VerificationFailed,
                                                                        _ => LicensingStatus.VerificationFailed,
                                                                    };
                                                                }))
                                 .ForMember(destination => destination.Message, options => options.MapFrom(source => source.Message))
                                                 .ForMember(destination => destination.AdditionalData, options => options.MapFrom(source => new Dictionary<string, object>() { { "Token", source.Token } }));
        }
    }
}
