using System;
using System.Collections.Generic;

namespace USNBackup
{
    /// <summary>
    /// Managed wrapper over the native file backup manager. Construction fails with an exception
    /// when native initialization reports failure, so an instance always holds an initialized
    /// handle.
    /// </summary>
    public class BackupManager
    {
        private BraleLix.BackupManager internalManager;

        public BackupManager()
        {
            internalManager = new BraleLix.BackupManager();
            bool init_ok = internalManager.init_ok;
            if (!init_ok)
            {
                throw new Exception("BackupManager initialization failed.");
            }
        }


        /// <summary>
        /// Queue a file for full backup. 
        /// </summary>
        /// <param name="FileFullPath"></param>
        /// <param name="compression_type">Compression type that's going to be applied to file.</param>
        /// <returns></returns>
        public bool QueueFull(string FileFullPath, ALNEMEX_COMPRESSION_TYPE compression_type)
        {
            return internalManager.QueueFull(FileFullPath, compression_type);
        }


        /// <summary>
        /// Queues an incremental backup built from the metadata of the previous version, applying
        /// the given compression to the new data.
        /// </summary>
        public bool QueueVersion(string PreviousVersionMetadata, ALNEMEX_COMPRESSION_TYPE compression_type)
        {
            return internalManager.QueueVersion(PreviousVersionMetadata, compression_type);
        }


        /// <summary>
        /// Submit backup, if this fails then backup also fails.
        /// </summary>
        /// <returns></returns>
        public List<BackupStream> Submit()
        {
            // Every native stream is wrapped one to one, in the order the native Submit returned
            // them.
            List<BackupStream> streams = new List<BackupStream>();
            BraleLix.BackupStream[] clrstreams = internalManager.Submit();

            foreach (var item in clrstreams)
            {
                BackupStream stream = new BackupStream(item);
                streams.Add(stream);
            }

            return streams;
        }

        /// <summary>
        /// Post backup post operations and then free unmanaged handle.
        /// </summary>
        /// <returns></returns>
        public bool PostAndFree()
        {
            // Runs the post-backup step and releases the native handle in one call. The instance
            // should not be used again afterwards.
            return internalManager.PostBackupAndFree();
        }
    }
}
