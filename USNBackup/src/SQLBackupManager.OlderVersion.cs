using System;
using System.Collections.Generic;

namespace USNBackup
{
    /// <summary>
    /// The flow is: queue backups, call Submit once, read every stream in Streams, then call
    /// PostBackup. If PostBackup is never reached, call Free instead.
    /// </summary>
    public class SQLBackupManager
    {
        BraleLix.SQLBackupManager InternalCLRManager { get; set; }
        public List<SQLBackupStream> Streams = new List<SQLBackupStream>();

        /// <summary>
        /// Set on the first Submit whether or not it succeeded. After that, queuing or submitting
        /// again throws.
        /// </summary>
        bool Submitted = false;
        public SQLBackupManager()
        {
            InternalCLRManager = new BraleLix.SQLBackupManager();
            // Streams stays empty unless Submit succeeds.
            Streams = new List<SQLBackupStream>();
        }

        /// <summary>
        /// You have to call Submit() after queing all backups.
        /// </summary>
        /// <param name="InstanceName">SQL Server instance name</param>
        /// <param name="DatabaseName">SQL Database Name</param>
        /// <param name="CompressionType">Stream's compression type</param>
        public bool QueueFullBackup(string InstanceName, string DatabaseName, NAR_COMPRESSION_TYPE CompressionType)
        {
            // The native manager has already built its streams after Submit, so new queue entries
            // would not be part of them.
            if (Submitted)
            {
                throw new InvalidOperationException("You can't queue a backup after Submit call!");
            }
            return InternalCLRManager.QueueFullBackup(InstanceName, DatabaseName, CompressionType);
        }

        /// <summary>
        /// You have to call Submit() after queing all backups.
        /// </summary>
        /// <param name="LatestRelatedVersionMetadataPath">Latest version backup's metadata path to create incremental backup</param>
        /// <param name="CompressionType">stream's compression type</param>
        public bool QueueVersionBackup(string LatestRelatedVersionMetadataPath, NAR_COMPRESSION_TYPE CompressionType)
        {
            if (Submitted)
            {
                throw new InvalidOperationException("You can't queue a backup after Submit call!");
            }
            // Returns false if the native side rejects the queue request. In that case nothing is
            // added.
            return InternalCLRManager.QueueVersionBackup(LatestRelatedVersionMetadataPath, CompressionType);
        }

        /// <summary>
        /// You must call this before PostBackup()
        /// </summary>
        public bool Submit()
        {

            if (Submitted)
            {
                throw new InvalidOperationException("You can't submit more than once!");
            }
            var result = InternalCLRManager.Submit();
            // This is set before the result is checked, so a failed Submit cannot be retried on
            // the same instance.
            Submitted = true;
            if (result == true)
            {
                // Streams are only wrapped on success. On failure the caller gets false and an
                // empty Streams.
                foreach (var str in InternalCLRManager.streams)
                {
                    Streams.Add(new SQLBackupStream(str));
                }
            }
            return result;
        }

        /// <summary>
        /// Terminates streams, writes backup's metadata file into disk.
        /// Needs successfuly comleted backup to work on.
        /// Streams are all deallocated after post call. (You don't have to care)
        /// </summary>
        public bool PostBackup()
        {
            // Every stream should be read to its end before this call, because the native side
            // finalises and frees the streams here.
            return InternalCLRManager.PostBackup();
        }

        /// <summary>
        /// Frees BackupManager if not Posted.
        /// </summary>
        public void Free()
        {
            // Call this only when PostBackup will not run. Otherwise the native state is released
            // twice.
            InternalCLRManager.Free();
        }
    }
}
