namespace Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Model
{
    /// <summary>
    /// Stored as a byte; Unlimited is 0, so an unset limit means no version cap.
    /// </summary>
    public enum FileVersionLimitingType : byte
    {

        /// <summary>
        /// Does not limit file versions.
        /// </summary>
        Unlimited=0x00,


        /// <summary>
        /// Limits to one version / day.
        /// </summary>
        OnePerDay =0x01

    }
}
