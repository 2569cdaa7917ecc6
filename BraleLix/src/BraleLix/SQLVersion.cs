/*
 * Describes one version of an SQL backup: its number, the size needed to restore it, a local path
 * and the BackupFile entries it contains.
 */
using System;
using System.Collections.Generic;

namespace BraleLix
{
    public class SQLVersion
    {
        public int Version;
        public ulong sizeNeededForRestore;
        public String localPath;
        public List<BackupFile> internalFiles;
        /// <summary>
        /// These identifying fields repeat those of SQLBackupChain, and nothing here keeps the two
        /// copies the same.
        /// </summary>
        public String componentName;
        public String instanceName;
        public String instanceIdentifier;
        public String classIdentifier;
        public String databaseBackupGuid;
    }
}
