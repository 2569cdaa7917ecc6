/*
 * Turns a BraleLix.BackupChain into a managed BackupChain, wrapping each of its backups as a
 * BackupFile in source order and taking its guid and directory as strings.
 */
using System.Collections.Generic;

namespace USNBackup
{
    public class BackupChain
    {
        public List<BackupFile> Backups { get; set; }
        public string ChainGuid { get; set; }
        public string Directory { get; set; }

        public BackupChain(BraleLix.BackupChain clrChain)
        {
            Backups = new List<BackupFile>();
            foreach(BraleLix.BackupFile innerFile in clrChain.backups)
            {
                Backups.Add(new BackupFile(innerFile));
            }
            ChainGuid = new string(clrChain.guid);
            Directory = new string(clrChain.directory);
        }
    }
}
