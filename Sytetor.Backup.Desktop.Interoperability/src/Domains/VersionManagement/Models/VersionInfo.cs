using Sytetor.Backup.Desktop.Interoperability.Utility.Streams;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.Models
{
    /// <summary>
    /// Owns VersionStream and SignatureStream and releases them on Dispose. VersionContentGenerator
    /// is not disposed.
    /// </summary>
    public class VersionInfo : IDisposable
    {
        private bool _disposed = false;

        public VersionType VersionType { get; set; }
        public VersionContentType ContentType { get; set; }

        /// <summary>
        /// null! defers the assignment to the creator; nothing here checks it.
        /// </summary>
        public string VersionPath { get; set; } = null!;
        public string VersionHash { get; set; } = null!;
        public long VersionLength { get; set; }
        public long RealLength { get; set; }

        public string? SignaturePath { get; set; }
        public Guid? Uuid { get; set; }
        public int VersionNumber { get; set; }

        public Stream? VersionStream { get; set; }
        public Stream? SignatureStream { get; set; }
        public Func<Stream, Stream, CancellationToken, Task<long>>? VersionContentGenerator { get; set; }

        /// <summary>
        /// Disposes of all streams to prevent memory leaks.
        /// Should be called when the version info is no longer needed.
        /// </summary>
        public void DisposeStreams()
        {
            // Each stream gets its own try, so a failure on the first still disposes the second.
            // finally clears the reference even when Dispose throws, so repeated calls do nothing.
            try
            {
                VersionStream?.Dispose();
            }
            catch
            {
                // Ignore disposal errors for streams that may already be disposed
            }
            finally
            {
                VersionStream = null;
            }

            try
            {
                SignatureStream?.Dispose();
            }
            catch
            {
                // Ignore disposal errors for streams that may already be disposed
            }
            finally
            {
                SignatureStream = null;
            }
        }

        /// <summary>
        /// Resets stream positions to beginning if the streams support seeking.
        /// Returns false if stream reset fails (e.g., non-seekable streams).
        /// </summary>
        public bool TryResetStreamPositions()
        {
            // Both streams are tried even if the first fails. A missing stream counts as success;
            // an unseekable one counts as failure and keeps its position.
            bool success = true;

            if (VersionStream != null)
            {
                try
                {
                    if (VersionStream.CanSeek)
                    {
                        VersionStream.Seek(0, SeekOrigin.Begin);
                    }
                    else
                    {
                        success = false;
                    }
                }
                catch
                {
                    success = false;
                }
            }

            if (SignatureStream != null)
            {
                try
                {
                    if (SignatureStream.CanSeek)
                    {
                        SignatureStream.Seek(0, SeekOrigin.Begin);
                    }
                    else
                    {
                        success = false;
                    }
                }
                catch
                {
                    success = false;
                }
            }

            return success;
        }

        /// <summary>
        /// Disposes of the VersionInfo and all associated streams.
        /// </summary>
        public void Dispose()
        {
            // Guards repeated Dispose. DisposeStreams can also be called directly, and it is
            // repeat-safe because it nulls the fields.
            if (!_disposed)
            {
                DisposeStreams();
                _disposed = true;
            }
        }
    }
}
