/*
 * Describes one SQL backup version: its metadata path, the size needed to restore it, its version
 * number and its chain guid. It is built either from plain values or from a native version. Only
 * the native route also fills the restore-side fields: the inner backup files, the instance name
 * and the component name. DatabaseName is a read-only alias of ComponentName.
 */
using System;
using System.Collections.Generic;

namespace USNBackup
{
    public class SQLVersion
    {
        public string MetadataPath { get; set; }
        public ulong SizeNeededForRestore { get; set; }
        public int Version { get; set; }
        public string RelatedChainGuid { get; set; }

        //Restore side
        public List<BackupFile> InternalBackups { get; set; }
        public string InstanceName { get; set; }

        public string ComponentName { get; set; }
        public string DatabaseName
        {
            get
            {
                return ComponentName;
            }
        }

        /// <summary>
        /// Leaves InternalBackups, InstanceName and ComponentName null, so DatabaseName is null too
        /// for versions made this way.
        /// </summary>
        public SQLVersion(string metadataPath, ulong sizeNeededForRestore, int version, string relatedChainGuid)
        {
            this.MetadataPath = metadataPath;
            this.SizeNeededForRestore = sizeNeededForRestore;
            this.Version = version;
            this.RelatedChainGuid = relatedChainGuid;
        }

        public SQLVersion(BraleLix.SQLVersion clrItem)
        {
            this.MetadataPath = clrItem.localPath;
            this.SizeNeededForRestore = clrItem.sizeNeededForRestore;
            this.Version = clrItem.Version;
            // RelatedChainGuid takes the native databaseBackupGuid, the same kind of value that
            // SQLBackupChain stores as DatabaseBackupGuid.
            this.RelatedChainGuid = clrItem.databaseBackupGuid;

            this.InternalBackups = new List<BackupFile>();
            // Capacity is preset to the native file count before each native file is wrapped as a
            // BackupFile.
            this.InternalBackups.Capacity = clrItem.internalFiles.Count;

            foreach (var item in clrItem.internalFiles)
            {
                this.InternalBackups.Add(new BackupFile(item));
            }

            this.InstanceName = clrItem.instanceName;
            this.ComponentName = clrItem.componentName;
        }
    }
}
