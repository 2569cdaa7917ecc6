/*
 * Wraps a BraleLix.BackupManager, which the constructor creates. QueueFull, QueueVersion and
 * PostAndFree forward their arguments and return the native result unchanged. Submit turns the
 * native submit result into a list of BackupStream objects.
 */
using System;
using System.Collections.Generic;

namespace USNBackup
{
    public class BackupManager
    {
        BraleLix.BackupManager internalManager = null;

        public BackupManager()
        {
            internalManager = new BraleLix.BackupManager();
            // A manager whose native init failed is never handed out, because the exception stops
            // construction and every later call then has a ready internal manager.
            if (internalManager.init_ok == false)
            {
                throw new Exception("BackupManager initialization failed.");
            }
        }

        public bool QueueFull(string FileFullPath, NAR_COMPRESSION_TYPE compression_type)
        {
            return internalManager.QueueFull(FileFullPath, compression_type);
        }

        public bool QueueVersion(string PreviousVersionMetadata, NAR_COMPRESSION_TYPE compression_type)
        {
            return internalManager.QueueVersion(PreviousVersionMetadata, compression_type);
        }

        public List<BackupStream> Submit()
        {
            var submitResult = internalManager.Submit();
            List<BackupStream> streams = new List<BackupStream>();
            foreach (BraleLix.BackupStream stream in submitResult)
            {
                BackupStream str = new BackupStream(stream);
                streams.Add(str);
            }
            return streams;
        }

        public bool PostAndFree()
        {
            return internalManager.PostBackupAndFree();
        }
    }
}
