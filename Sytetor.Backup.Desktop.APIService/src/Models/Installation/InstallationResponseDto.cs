/*
 * Extends InstallationDto with folders, a cloud id string, and read-only names for the inherited
 * Platform and InstallationType values.
 */
using System.Collections.Generic;
using Sytetor.Backup.Desktop.APIService.Models.Common;

namespace Sytetor.Backup.Desktop.APIService.Models.Installation
{
    public class InstallationResponseDto : InstallationDto
    {
        public IEnumerable<FolderDto> Folders { get; set; }
        public string CloudId { get; set; }
        
        #region Read-Only Properties

        /// <summary>
        /// Both names come from ToString on each read, so they always follow the current Platform
        /// and InstallationType values.
        /// </summary>
        public string PlatformName => Platform.ToString();
        public string InstallationTypeName => InstallationType.ToString();

        #endregion
    }
}
