/*
 * Registers AutoMapper mappings from ClientPolicy, Folder, File and License each onto its own
 * type, so a mapper built from this profile can copy an instance into a new or existing object of
 * the same type. The constructor calls ConfigureMappings, so all four maps are in place as soon as
 * the profile is created and added to a mapper configuration.
 */
using AutoMapper;

using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;


namespace Sytetor.Backup.Desktop.Interoperability.TypeMappings
{
    public class CloneableTypeMappingProfile : Profile
    {
        /// <summary>
        /// Name under which AutoMapper reports this profile's maps.
        /// </summary>
        public override string ProfileName
        {
            get { return "Clone Supported Type Mappings"; }
        }


        #region CONSTRUCTORS

        /// <summary>
        /// Using AutoMapper to achieve Deep Cloning & Model Copy:
        /// <see cref="https://github.com/AutoMapper/AutoMapper/wiki/Nested-mappings"/>
        /// </summary>
        public CloneableTypeMappingProfile()
        {
            ConfigureMappings();
        }
        #endregion

        #region METHODS

        private void ConfigureMappings()
        {
            //Clone
            CreateMap<ClientPolicy, ClientPolicy>();
            CreateMap<Folder, Folder>();
            // File is the aliased DataAccess model type, not System.IO.File.
            CreateMap<File,File>();
            CreateMap<License, License>();
        }


        #endregion
    }
}
