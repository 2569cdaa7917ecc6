using System;
using System.IO;

namespace USNBackup
{
    /// <summary>
    /// Read-only stream of the original bytes of a backed up file version, restored from the
    /// version's metadata and the binary data found in a local directory (see
    /// StaticFunctions.PrepareLocalRestore). Dispose releases the native restore.
    /// </summary>
    public class LocalRestoreStream : System.IO.Stream
    {
        public BraleLix.RestoreStream InternalCLRStream { get; }

        /// <summary>
        /// Path the file had when it was backed up.
        /// </summary>
        public string SuggestedPath
        {
            get
            {
                return InternalCLRStream.SuggestedPath;
            }
        }

        public string ChainGuid
        {
            get
            {
                return InternalCLRStream.ChainGuid;
            }
        }

        public string Hash
        {
            get
            {
                return InternalCLRStream.Hash;
            }
        }

        public ALNEMEX_HASH_TYPE HashType
        {
            get
            {
                return InternalCLRStream.hash_type;
            }
        }

        public override bool CanRead => true;

        public override bool CanSeek => false;

        public override bool CanWrite => false;

        /// <summary>
        /// Size of the restored file.
        /// </summary>
        public override long Length
        {
            get
            {
                return (long)InternalCLRStream.target_file_size;
            }
        }

        public override long Position
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }

        public LocalRestoreStream(BraleLix.RestoreStream clrStream)
        {
            this.InternalCLRStream = clrStream;
        }

        public override void Flush()
        {
        }

        /// <summary>
        /// Returns 0 at the end; throws when the binary data can't be read, decompressed or does
        /// not match the version's hash.
        /// </summary>
        public unsafe override int Read(byte[] buffer, int offset, int count)
        {
            if (count == 0)
            {
                return 0;
            }

            BraleLix.RestoreAdvanceResult result;
            fixed (byte* buff = &buffer[offset])
            {
                result = InternalCLRStream.AdvanceStream(buff, (uint)count);
            }

            if (result.error != Stream_Error.Stream_Error_None)
            {
                throw new IOException($"Restore of {SuggestedPath} failed: {result.error}");
            }

            return (int)result.filled_size;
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

        protected override void Dispose(bool disposing)
        {
            InternalCLRStream.FreeHeldResourcesAndInvalidateObject();
            base.Dispose(disposing);
        }
    }
}
