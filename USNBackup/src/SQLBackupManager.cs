/*
 * Wraps the native SQL backup manager in a one-way sequence: queue full or version backups, call
 * Submit once, then read Streams, run PostBackup and Free. The Submitted flag stops both queuing
 * and a second Submit once the first Submit has run.
 */
using System;
using System.Collections.Generic;


namespace USNBackup
{
    public class SQLBackupManager
    {
        private BraleLix.SQLBackupManager InternalCLRManager { get; set; }
        /// <summary>
        /// Filled only by a successful Submit, so it stays empty before Submit and after a failed
        /// one.
        /// </summary>
        public List<SQLBackupStream> Streams = new List<SQLBackupStream>();
        /// <summary>
        /// Set by Submit whether or not the native submit succeeds, so a failed Submit cannot be
        /// retried on the same instance.
        /// </summary>
        private bool Submitted = false;

        public SQLBackupManager()
        {
            this.InternalCLRManager = new BraleLix.SQLBackupManager();
            this.Streams = new List<SQLBackupStream>();
        }

        public bool QueueFullBackup(string InstanceName, string DatabaseName, ALNEMEX_COMPRESSION_TYPE CompressionType)
        {
            if (Submitted)
            {
                throw new InvalidOperationException("You can't queue a backup after Submit call!");
            }

            return InternalCLRManager.QueueFullBackup(InstanceName, DatabaseName, CompressionType);
        }

        public bool QueueVersionBackup(string LatestRelatedVersionMetadataPath, ALNEMEX_COMPRESSION_TYPE CompressionType)
        {
            if (Submitted)
            {
                throw new InvalidOperationException("You can't queue a backup after Submit call!");
            }

            return InternalCLRManager.QueueVersionBackup(LatestRelatedVersionMetadataPath, CompressionType);
        }

        public bool Submit()
        {
            if (Submitted)
            {
                throw new InvalidOperationException("You can't submit more than once!");
            }

            bool success = InternalCLRManager.Submit();
            // Set after the native call returns and before success is checked, so even a false
            // result locks the manager against more queuing.
            this.Submitted = true;

            if (success)
            {
                // Each native stream gets one SQLBackupStream wrapper that holds a reference to
                // it.
                foreach (var item in InternalCLRManager.streams)
                {
                    Streams.Add(new SQLBackupStream(item));
                }
            }

            return success;
        }

        /// <summary>
        /// PostBackup and Free do not check Submitted; they pass straight to the native manager.
        /// </summary>
        public bool PostBackup()
        {
            return InternalCLRManager.PostBackup();
        }

        public void Free()
        {
            InternalCLRManager.Free();
        }
    }
}
