/*
 * Describes one SQL database backup version and a chain of them. A SQLVersion is built either from
 * explicit values or from a BraleLix.SQLVersion, whose internal files become BackupFile objects.
 * SQLBackupChain wraps each native version as a SQLVersion in source order. DatabaseName on
 * SQLVersion is an alias of ComponentName.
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
        public List<BackupFile> InternalBackups { get; set; }
        public string InstanceName { get; set; }
        public string ComponentName { get; set; }
        /// <summary>
        /// This is a read-only alias, so setting ComponentName changes what DatabaseName returns.
        /// </summary>
        public string DatabaseName
        {
            get { return ComponentName; }
        }

        /// <summary>
        /// This constructor leaves InternalBackups, InstanceName and ComponentName null, so
        /// DatabaseName is also null until they are set.
        /// </summary>
        public SQLVersion(string metadataPath, ulong sizeNeededForRestore, int version, string relatedChainGuid)
        {
            MetadataPath = metadataPath;
            SizeNeededForRestore = sizeNeededForRestore;
            Version = version;
            RelatedChainGuid = relatedChainGuid;
        }

        public SQLVersion(BraleLix.SQLVersion clrItem)
        {
            MetadataPath = clrItem.localPath;
            SizeNeededForRestore = clrItem.sizeNeededForRestore;
            Version = clrItem.Version;
            // RelatedChainGuid is taken from databaseBackupGuid, the same-named field that
            // SQLBackupChain reads for DatabaseBackupGuid.
            RelatedChainGuid = clrItem.databaseBackupGuid;
            InternalBackups = new List<BackupFile>();
            InternalBackups.Capacity = clrItem.internalFiles.Count;
            foreach(var file in clrItem.internalFiles)
            {
                InternalBackups.Add(new BackupFile(file));
            }
            InstanceName = clrItem.instanceName;
            ComponentName = clrItem.componentName;
        }
    }

    public class SQLBackupChain
    {
        public List<SQLVersion> Versions { set; get; }
        public string DatabaseName { set; get; }
        public string InstanceName { set; get; }
        public string DatabaseBackupGuid { set; get; }

        public SQLBackupChain(BraleLix.SQLBackupChain chain)
        {
            InstanceName = chain.instanceName;
            DatabaseName = chain.componentName;
            DatabaseBackupGuid = chain.databaseBackupGuid;
            Versions = new List<SQLVersion>();
            Versions.Capacity = chain.Versions.Count;
            foreach(var version in chain.Versions)
            {
                Versions.Add(new SQLVersion(version));
            }
        }
    }
}
