namespace Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Model
{
    /// <summary>
    /// Swap marks a Persistent file changing its group properties; None is 0x03, not 0, so a
    /// default value reads as Persistent.
    /// </summary>
    public enum FileGroupChangeType
    {
        /// <summary>
        /// A changing file that does not change its group properties and is backed by the cloud.
        /// </summary>
        Persistent=0x00,


        /// <summary>
        /// A changing file that changes its group properties and is not backed by the cloud.
        /// </summary>
        Temporary=0x01,


        /// <summary>
        /// An Event that indicates a Persistent Changing file is changing its group properties.
        /// </summary>
        Swap =0x02,


        /// <summary>
        /// Undefined Type.
        /// </summary>
        None = 0x03

    }
}
