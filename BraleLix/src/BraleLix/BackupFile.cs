/*
 * Plain record of one backed-up file: its paths, version, size, chain guid, hashes and journal and
 * USN range; it has fields only and no logic.
 */
using System;

namespace BraleLix
{
    public class BackupFile
    {
        public String filePath;
        public int backupVersion;
        public ulong sizeofBackedUpFile;
        public String localFilePath;
        /// <summary>
        /// Nothing in this class links this string to a BackupChain guid, so any code that sets it
        /// has to keep the two matching.
        /// </summary>
        public String chain_guid;
        public String hash;
        public Int64 journalID;
        public Int64 beginUSN;
        public Int64 endUSN;
        public ALNEMEX_HASH_TYPE hash_type;
        public String saved_data_hash;
        public String original_file_hash;
    }
}
