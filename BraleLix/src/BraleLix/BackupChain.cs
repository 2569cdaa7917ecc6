/*
 * Holds one backup chain: its guid, directory, the BackupFile entries in it and a version count.
 */
using System;
using System.Collections.Generic;

namespace BraleLix
{
    public class BackupChain
    {
        public String guid;
        public String directory;
        public List<BackupFile> backups;
        public int versionCount;
    }
}
