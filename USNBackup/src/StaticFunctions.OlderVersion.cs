/*
 * Provides static entry points that ask BraleLix.Helpers for backup chains, SQL databases and
 * restore data, then wrap each native result in its managed counterpart. The overloads that take a
 * chain and a version number first locate the matching version. They then delegate to an overload
 * that works from a metadata path. When no version matches, those lookups return null rather than
 * throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace USNBackup
{
    public class StaticFunctions
    {
        public static List<BackupChain> GetBackupsInDirectory(string directory)
        {
            var result = BraleLix.Helpers.GetChainsInDirectory(directory);
            List<BackupChain> ret = new List<BackupChain>();
            foreach (var chain in result)
            {
                ret.Add(new BackupChain(chain));
            }
            return ret;
        }

        public static List<SQLBackupChain> GetSQLChainsInDirectory(string directory)
        {
            // Appends a trailing backslash when it is absent, so D:\Backups becomes D:\Backups\
            // before the native call. An empty string becomes a lone backslash, and a null
            // directory throws here.
            if (directory.EndsWith("\\") == false) directory += "\\";
            var chains = BraleLix.Helpers.GetSQLChainsInDirectory(directory);

            List<SQLBackupChain> returnList = new List<SQLBackupChain>();

            returnList.Capacity = chains.Count;
            foreach (var chain in chains)
            {
                returnList.Add(new SQLBackupChain(chain));
            }

            return returnList;
        }

        public static List<SQLInformation> GetSQLsInSystem()
        {
            var internalResult = BraleLix.Helpers.GetSQLsInSystem();
            var returnSet = new List<SQLInformation>();
            foreach (var item in internalResult)
            {
                returnSet.Add(new SQLInformation(item));
            }
            return returnSet;
        }

        public static List<LocalRestoreStream> PrepareLocalSQLRestore(SQLBackupChain chain, int version, string binaryDataDirectory)
        {
            // The normalized directory is passed on to the SQLVersion overload. The metadata-path
            // overload below does no such normalization.
            if (binaryDataDirectory.EndsWith("\\") == false) binaryDataDirectory += "\\";

            // The first version whose number matches wins. If none matches, null is returned
            // instead of an empty list.
            foreach (var item in chain.Versions)
            {
                if (item.Version == version)
                {
                    return PrepareLocalSQLRestore(item, binaryDataDirectory);
                }
            }
            return null;
        }

        public static List<LocalRestoreStream> PrepareLocalSQLRestore(SQLVersion ver, string binaryDataDirectory)
        {
            var result = BraleLix.Helpers.PrepareSQLRestore(ver.MetadataPath, binaryDataDirectory);
            // A null native result is passed on as null, so callers must check for null as well as
            // for an empty list.
            if (result != null)
            {
                List<LocalRestoreStream> list = new List<LocalRestoreStream>();
                foreach (var item in result)
                {
                    list.Add(new LocalRestoreStream(item));
                }
                return list;
            }
            return null;
        }

        public static List<LocalRestoreStream> PrepareLocalSQLRestore(string MetadataPath, string DirectoryOfBinaryFiles)
        {
            var result = BraleLix.Helpers.PrepareSQLRestore(MetadataPath, DirectoryOfBinaryFiles);
            if (result != null)
            {
                List<LocalRestoreStream> list = new List<LocalRestoreStream>();
                foreach (var item in result)
                {
                    list.Add(new LocalRestoreStream(item));
                }
                return list;
            }
            return null;
        }

        /// <summary>
        /// Prepares restore stream from local file
        /// </summary>
        /// <param name="version">Backup file's version</param>
        /// <param name="directoryToLookForBinaryFiles">Previous binary files are stored into this directory</param>
        public static LocalRestoreStream PrepareLocalRestore(BackupChain chain, int version,
            string directoryToLookForBinaryFiles)
        {
            int selectedIndex = -1;
            // Finds the first backup with the requested version. For example, versions [0,1,2] and
            // version 2 select index 2, while version 5 leaves -1 and the method returns null.
            for (int i = 0; i < chain.Backups.Count; i++)
            {
                if (chain.Backups[i].BackupVersion == version)
                {
                    selectedIndex = i;
                    break;
                }
            }
            if (selectedIndex != -1)
            {
                // Restores from the selected backup's LocalFilePath, which serves as the metadata
                // path for the overload below.
                return PrepareLocalRestore(chain.Backups[selectedIndex].LocalFilePath, directoryToLookForBinaryFiles);
            }
            return null;
        }

        /// <summary>
        /// Prepares restore stream from local file
        /// </summary>
        /// <param name="MetadataPath">Version's Metadata Path</param>
        /// <param name="DirectoryToLookForBinaryFiles">Where binary data are stored</param>
        public static LocalRestoreStream PrepareLocalRestore(string MetadataPath,
            string DirectoryToLookForBinaryFiles)
        {
            // Unlike the SQL overloads, this one wraps the native result without a null check, so
            // LocalRestoreStream receives whatever PrepareRestore returns.
            return new LocalRestoreStream(BraleLix.Helpers.PrepareRestore(MetadataPath, DirectoryToLookForBinaryFiles));
        }
    }
}
