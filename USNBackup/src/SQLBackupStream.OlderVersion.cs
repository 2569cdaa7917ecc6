using System;
using System.Linq;

namespace USNBackup
{
    /// <summary>
    /// A forward-only, read-only stream over one queued database backup. Read it until it returns
    /// 0.
    /// </summary>
    public class SQLBackupStream : System.IO.Stream
    {
        public BraleLix.SQLBackupStream InternalCLRStream { get; }

        /// <summary>
        /// This is captured at construction and is later used to group versions of the same
        /// database chain.
        /// </summary>
        public string DatabaseBackupGuid { get; set; }

        public int Version { get { return InternalCLRStream.version; } }

        public string InstanceName { get { return InternalCLRStream.instance_name; } }
        public string DatabaseName { get { return InternalCLRStream.component_name; } }
        public BACKUP_ERROR PrepareError { get { return InternalCLRStream.prepare_error; } }
        public Stream_Error StreamError { get { return InternalCLRStream.stream_error; } }
        public string ErrorDescription { get { return InternalCLRStream.error_description; } }

        /// <summary>
        /// These three flags classify PrepareError. Check them before reading when PrepareError is
        /// set.
        /// </summary>
        public bool RetryablePrepareBackupError { get { return InternalCLRStream.contains_retryable_error;} }
        public bool UndefinedPrepareBackupError { get { return InternalCLRStream.contains_undefined_error; } }
        public bool FatalPrepareBackupError { get { return InternalCLRStream.contains_fatal_error; } }

        /// <summary>
        /// Returns total size of the backup in bytes. Is correct after successfull prepration and initial reads
        /// </summary>
        public ulong RealLength { get { return InternalCLRStream.real_length; } }

        /// <summary>
        /// Returns number of bytes read from disk. (Not necessarily from the backup)
        /// [Not necessarily, backup could just have metadata information and do not read any data.]
        /// </summary>
        public ulong NumberOfBytesReadFromDiskSoFar { get; set; }

        public override bool CanRead { get; } = true;
        /// <summary>
        /// These default to false, which matches the NotSupportedException thrown by Seek,
        /// SetLength and Write.
        /// </summary>
        public override bool CanSeek { get; }
        public override bool CanWrite { get; }
        /// <summary>
        /// This is the number of bytes still to come from disk. The bytes produced by Read can
        /// differ from it because of compression and metadata, so use RealLength for the backup
        /// size.
        /// </summary>
        public override long Length { get { return (long)InternalCLRStream.bytes_to_read_from_disk; } }
        public override long Position
        {
            get
            {
                throw new NotImplementedException();
            }

            set
            {
                throw new NotImplementedException();
            }
        }

        public SQLBackupStream(BraleLix.SQLBackupStream clrStream)
        {
            InternalCLRStream = clrStream;
            DatabaseBackupGuid = clrStream.databaseBackupGuid;
        }

        /// <summary>
        /// Don't call this outside of BackupManager-PostBackup().
        /// Use BackupManager-PostBackup() instead, it has more checks.
        /// 
        /// Terminates backup stream by writing data about backup chain to disk.
        /// </summary>
        public TerminateBackupResult TerminateSuccessfullStream(string metadataPath)
        {
            return new TerminateBackupResult(InternalCLRStream.TerminateSuccess(metadataPath));
        }

        /// <summary>
        /// Don't call this outside of BackupManager-PostBackup().
        /// Use BackupManager-PostBackup() instead, it has more checks.
        /// 
        /// Terminates backup stream by NOT writing data about backup chain to disk.
        /// </summary>
        public void TerminateFailedStream()
        {
            InternalCLRStream.TerminateFailed();
        }

        public override void Flush()
        {

        }

        /// <summary>
        /// The buffer is pinned so the native reader can write into it directly. Each call does one
        /// native read of at most count bytes. A return of 0 means the backup has ended.
        /// </summary>
        public unsafe override int Read(byte[] buffer, int offset, int count)
        {
            int totalWritten = 0;
            fixed (byte* bufPtr = &buffer[offset + totalWritten])
            {
                var readResult = InternalCLRStream.Read((void*)bufPtr, (uint)(count - totalWritten));
                totalWritten += (int)readResult.write_size;
                // The disk bytes read are tracked apart from the bytes returned, because one read
                // can consume more or less from disk than it outputs.
                NumberOfBytesReadFromDiskSoFar += readResult.disk_read_size;
            }
            return totalWritten;
        }

        public override long Seek(long offset, System.IO.SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }
    }
}
