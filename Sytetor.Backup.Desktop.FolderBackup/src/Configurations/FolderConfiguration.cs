/*
 * Provides a default list of blocked directory paths. The property is settable, so the whole list
 * can be replaced after construction. Only the drive root keeps its trailing separator.
 */
using System.Collections.Generic;

namespace Sytetor.Backup.Desktop.FolderBackup.Configurations
{
    public class FolderConfiguration : IFolderConfiguration
    {
        #region Properties

        public IEnumerable<string> BlockedDirectories { get; set; } =
            new List<string>()
            {
                @"C:\",
                @"C:\Program Files",
                @"C:\Program Files (x86)",
                @"C:\Users",
                @"C:\Windows",
            };

        #endregion Properties
    }
}
