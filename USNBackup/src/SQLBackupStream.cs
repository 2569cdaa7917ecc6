/*
 * Exposes one native SQL backup stream as a forward-only, read-only System.IO.Stream, so ordinary
 * stream consumers can pull backup bytes. Extra properties pass through the native version, names,
 * sizes and error state. Read copies into the caller's buffer through a pinned pointer and tracks
 * the bytes consumed from disk separately from the bytes it returns. The stream is ended through
 * TerminateSuccessfullStream, which yields a TerminateBackupResult, or through
 * TerminateFailedStream.
 */
using System;
using System.IO;

namespace USNBackup
{
    public class SQLBackupStream : System.IO.Stream
    {
        public BraleLix.SQLBackupStream InternalCLRStream { get; }
        /// <summary>
        /// Copied from the native stream once, at construction; because it is settable, it can
        /// differ from the native value afterwards.
        /// </summary>
        public string DatabaseBackupGuid { get; set; }

        /// <summary>
        /// Version of current backup.
        /// </summary>
        public int Version
        {
            get
            {
                return InternalCLRStream.version;
            }
        }

        public string InstanceName
        {
            get
            {
                return InternalCLRStream.instance_name;
            }
        }

        public string DatabaseName
        {
            get
            {
                return InternalCLRStream.component_name;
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

        public bool RetryablePrepareBackupError
        {
            get
            {
                return InternalCLRStream.contains_retryable_error;
            }
        }

        public bool UndefinedPrepareBackupError
        {
            get
            {
                return InternalCLRStream.contains_undefined_error;
            }
        }

        public bool FatalPrepareBackupError
        {
            get
            {
                return InternalCLRStream.contains_fatal_error;
            }
        }


        /// <summary>
        /// Read from native real_length, a different field from the one Length uses, which is
        /// bytes_to_read_from_disk.
        /// </summary>
        public ulong RealLength
        {
            get
            {
                return InternalCLRStream.real_length;
            }
        }


        /// <summary>
        /// Running total of the native disk_read_size values added up by Read; it is kept apart
        /// from the count Read returns.
        /// </summary>
        public ulong NumberOfBytesReadFromDiskSoFar { get; set; } = 0;

        
        public override bool CanRead { get; } = true;

        /// <summary>
        /// CanSeek and CanWrite have no initializer, so they are false; Seek, SetLength, Write and
        /// Position all throw NotSupportedException.
        /// </summary>
        public override bool CanSeek { get; }

        public override bool CanWrite { get; }

        /// <summary>
        /// The native unsigned byte count is cast to long.
        /// </summary>
        public override long Length
        {
            get
            {
                return (long)InternalCLRStream.bytes_to_read_from_disk;
            }
        }

        public override long Position
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }

        public SQLBackupStream(BraleLix.SQLBackupStream clrStream)
        {
            this.InternalCLRStream = clrStream;
            this.DatabaseBackupGuid = clrStream.databaseBackupGuid;
        }

        /// <summary>
        /// Passes metadataPath to native TerminateSuccess and wraps the result, which carries the
        /// metadata path and a success flag.
        /// </summary>
        public TerminateBackupResult TerminateSuccessfullStream(string metadataPath)
        {
            return new TerminateBackupResult(InternalCLRStream.TerminateSuccess(metadataPath));
        }

        public void TerminateFailedStream()
        {
            InternalCLRStream.TerminateFailed();
        }

        public unsafe override void Flush()
        {
        }

        /// <summary>
        /// Makes exactly one native read per call: it pins the buffer at offset, asks for up to
        /// count bytes and returns the native write_size, so a return below count is possible.
        /// offset must index an existing element, or the array access throws before the native
        /// call.
        /// </summary>
        public unsafe override int Read(byte[] buffer, int offset, int count)
        {
            int readTotal = 0;

            fixed (byte* buff = &buffer[offset])
            {
                // readTotal is still 0 here, so the requested size is simply count.
                BraleLix.BackupStreamAdvanceResult result = InternalCLRStream.Read(buff, (uint)(count - readTotal));

                readTotal += (int)result.write_size;
                // Disk bytes are accumulated separately because the native result reports them
                // apart from the bytes written into the buffer.
                NumberOfBytesReadFromDiskSoFar += result.disk_read_size;
            }

            return readTotal;
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        public unsafe override void Write(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }
    }

}
