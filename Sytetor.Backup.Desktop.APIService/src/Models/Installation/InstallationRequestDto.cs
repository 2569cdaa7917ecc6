/*
 * Extends InstallationDto with a save-as folder, an overwrite flag and the folders to install.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;

namespace Sytetor.Backup.Desktop.APIService.Models.Installation
{
    public class InstallationRequestDto : InstallationDto
    {
        /// <summary>
        /// NotMapped tells Entity Framework to leave these two properties out when it maps this
        /// type.
        /// </summary>
        [NotMapped] public string SaveAsFolder { get; set; }
        [NotMapped] public bool OverwriteExistingFiles { get; set; }
        public IEnumerable<InstallationFolderDto> Folders { get; set; }
    }
}
