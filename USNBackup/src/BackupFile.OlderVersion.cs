/*
 * Holds a read-only record of one backup entry, filled field by field from a BraleLix.BackupFile.
 * Each property is set once in the constructor, and nothing reads the source object again, so
 * later changes to it are not reflected here.
 */
namespace USNBackup
{
    public class BackupFile
    {
        public string FilePath { get; }
        public int BackupVersion {get; }
        public ulong SizeofBackedUpFile {get; }
        public string LocalFilePath {get; }
        public string ChainGuid {get; }
        public long JournalID {get; }
        public long BeginUSN {get; }
        public long EndUSN {get; }
        public string Hash {get; }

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
