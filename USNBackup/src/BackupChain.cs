using System.Collections.Generic;

namespace USNBackup
{
    /// <summary>
    /// Backup chain of a volume.
    /// </summary>
    public class BackupChain
    {
        /// <summary>
        /// All stored backups to restore.
        /// </summary>
        public List<BackupFile> Backups { get; set; }

        /// <summary>
        /// Unique guid for backup chain.
        /// </summary>
        public string ChainGuid { get; set; }

        /// <summary>
        /// Directory files are backed up.
        /// </summary>
        public string Directory { get; set; }


        /// <summary>
        /// Copies the native chain into managed lists and strings, so the result keeps no reference
        /// to the native chain's collections.
        /// </summary>
        public BackupChain(BraleLix.BackupChain clrChain)
        {
            Backups = new List<BackupFile>();

            foreach (BraleLix.BackupFile item in clrChain.backups)
            {
                Backups.Add(new BackupFile(item));
            }

            ChainGuid = new string(clrChain.guid);
            // Builds from the native chain's directory.
            Directory = new string(clrChain.directory);
        }
    }
}
