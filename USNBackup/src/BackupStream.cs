using System;
using System.IO;

namespace USNBackup
{
    /// <summary>
    /// Read-only, forward-only stream over the backup of one file, as BackupManager.Submit returns
    /// it. Read it until Read returns 0, then end it with TerminateSuccessfullBackup, or with
    /// TerminateFailedBackup when PrepareError or StreamError is set.
    /// </summary>
    public class BackupStream : System.IO.Stream
    {
        public BraleLix.BackupStream InternalCLRStream { get; }

        /// <summary>
        /// Full path of the file being backed up.
        /// </summary>
        public string FileName
        {
            get
            {
                return InternalCLRStream.file_name;
            }
        }

        /// <summary>
        /// Version of current backup; the full backup of a chain is version 0.
        /// </summary>
        public int Version
        {
            get
            {
                return InternalCLRStream.version;
            }
        }

        public string ChainGuid
        {
            get
            {
                return InternalCLRStream.guid;
            }
        }

        public BACKUP_ERROR PrepareError
        {
            get
            {
                return InternalCLRStream.prepare_error;
            }
        }

        public Stream_Error StreamError
        {
            get
            {
                return InternalCLRStream.stream_error;
            }
        }

        public string ErrorDescription
        {
            get
            {
                return InternalCLRStream.error_description;
            }
        }

        public ulong RealLength
        {
            get
            {
                return InternalCLRStream.real_length;
            }
        }

        /// <summary>
        /// Advances by the disk bytes consumed in each Read, which can differ from the bytes
        /// returned in the buffer.
        /// </summary>
        public ulong NumberOfBytesReadFromDiskSoFar { get; set; } = 0;

        public override bool CanRead => true;

        public override bool CanSeek => false;

        public override bool CanWrite => false;

        /// <summary>
        /// Bytes to be read from the file, not the size of the stream's output.
        /// </summary>
        public override long Length
        {
            get
            {
                return (long)InternalCLRStream.stream_length;
            }
        }

        public override long Position
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }

        public BackupStream(BraleLix.BackupStream clrStream)
        {
            this.InternalCLRStream = clrStream;
        }

        public void EnableHashValidation()
        {
            InternalCLRStream.EnableHashValidation();
        }

        /// <summary>
        /// Sets the compression of the stream's output; only before the first Read.
        /// </summary>
        public bool SetCompression(ALNEMEX_COMPRESSION_TYPE compression_type)
        {
            return InternalCLRStream.SetCompression(compression_type);
        }

        /// <summary>
        /// Ends a stream read to its end and writes its metadata to the given path; that metadata
        /// is what the next version is queued from and what a restore starts from.
        /// </summary>
        public TerminateBackupResult TerminateSuccessfullBackup(string metadataPath)
        {
            return new TerminateBackupResult(InternalCLRStream.TerminateSuccess(metadataPath));
        }

        public void TerminateFailedBackup()
        {
            InternalCLRStream.TerminateFailedStream();
        }

        public override void Flush()
        {
        }

        public unsafe override int Read(byte[] buffer, int offset, int count)
        {
            if (count == 0)
            {
                return 0;
            }

            fixed (byte* buff = &buffer[offset])
            {
                BraleLix.BackupStreamAdvanceResult result = InternalCLRStream.AdvanceStream(buff, (ulong)count);
                NumberOfBytesReadFromDiskSoFar += result.disk_read_size;
                return (int)result.write_size;
            }
        }

        public override long Seek(long offset, SeekOrigin origin)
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
