using System;
using static BraleLix.Helpers;

namespace USNBackup
{
    /// <summary>
    /// Read-only managed copy of one stored backup entry. Every value is taken from the native
    /// object once, at construction.
    /// </summary>
    public class BackupFile
    {
        /// <summary>
        /// Full path of backed up file
        /// </summary>
        public string FilePath { get; }

        /// <summary>
        /// Version.
        /// </summary>
        public int BackupVersion { get; }

        /// <summary>
        /// Size of backed up file.
        /// </summary>
        public ulong SizeofBackedUpFile { get; }

        /// <summary>
        /// Path of meta data file or local file. Can be empty for virtual paths.
        /// </summary>
        public string LocalFilePath { get; }

        /// <summary>
        /// Related chain of current backup file.
        /// </summary>
        public string ChainGuid { get; }

        /// <summary>
        /// Journal ID while backing up.
        /// </summary>
        public Int64 JournalID { get; }

        /// <summary>
        /// First even position  backed up file has
        /// </summary>
        public Int64 BeginUSN { get; }

        /// <summary>
        /// Last positon file has.
        /// </summary>
        public Int64 EndUSN { get; }

        /// <summary>
        /// Backup files hash.
        /// </summary>
        public string Hash { get; }


        /// <summary>
        /// BeginUSN and EndUSN bound the change-journal range this backup covers, and JournalID
        /// identifies the journal those positions belong to.
        /// </summary>
        public BackupFile(BraleLix.BackupFile clrObj)
        {
            FilePath = clrObj.filePath;
            BackupVersion = clrObj.backupVersion;
            SizeofBackedUpFile = clrObj.sizeofBackedUpFile;
            LocalFilePath = clrObj.localFilePath;
            ChainGuid = clrObj.chain_guid;
            JournalID = clrObj.journalID;
            BeginUSN = clrObj.beginUSN;    
            EndUSN = clrObj.endUSN;
            Hash = clrObj.hash;
        }
    }
}
