/*
 * Configures AutoMapper conversions between data access model types in both directions.
 * FileSystemEntry and Folder are mapped member by member: name, path, extension, length, type and
 * the created, modified and deleted times. File and Folder each map to and from
 * ManagedFileSystemEntry by AutoMapper's matching of same-named members.
 */
using AutoMapper;

using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;

namespace Sytetor.Backup.Desktop.DataAccess.TypeMapping
{
    public class DataAccessTypeMappingProfile : Profile
    {
        public override string ProfileName => "DomainToViewModelMappings";

        public DataAccessTypeMappingProfile()
        {
            ConfigureMappings();
        }

        private void ConfigureMappings()
        {
            // ReverseMap also builds the Folder to FileSystemEntry map, using these member pairs
            // in reverse.
            CreateMap<FileSystemEntry, Folder>()
                .ForMember(destination => destination.Name, options => options.MapFrom(source => source.Name))
                .ForMember(destination => destination.Path, options => options.MapFrom(source => source.Path))
                .ForMember(destination => destination.Extension, options => options.MapFrom(source => source.Extension))
                .ForMember(destination => destination.Length, options => options.MapFrom(source => source.Length))
                .ForMember(destination => destination.Type, options => options.MapFrom(source => source.Type))
                .ForMember(destination => destination.CreatedAt, options => options.MapFrom(source => source.CreatedAt))
                .ForMember(destination => destination.ModifiedAt, options => options.MapFrom(source => source.ModifiedAt))
                .ForMember(destination => destination.DeletedAt, options => options.MapFrom(source => source.DeletedAt))
                .ReverseMap();

            CreateMap<Interoperability.Domains.DataAccess.Model.File, ManagedFileSystemEntry>().ReverseMap();
            // Folder therefore has maps to both FileSystemEntry and ManagedFileSystemEntry, and
            // the destination type chosen by the caller decides which one is used.
            CreateMap<Interoperability.Domains.DataAccess.Model.Folder, ManagedFileSystemEntry>().ReverseMap();
        }
    }
}
