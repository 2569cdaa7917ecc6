/*
 * Carries what one download of a stored file needs: destination, download type, retry count, a
 * cancellation token and an optional callback that receives byte counts.
 */
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using System;
using System.IO;
using System.Threading;
using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Models
{
    public class DownloadRequest
    {
        public string? OperationId { get; set; }
        public DownloadType Type { get; set; }
        public string? Destination { get; set; }
        public File File { get; set; }
        public int NumberOfRetries { get; set; }
        public CancellationToken CancellationToken { get; set; }
        public Action<long>? OnBytesWritten { get; set; }

        public override string ToString()
        {
            // The summary checks the file system at call time: an existing file reports its length
            // in bytes, an existing directory gets a fixed phrase, and anything else, including a
            // null Destination, is reported as non-existent.
            return $"File: {File}, Download Type: {Type}, Destination: {Destination}, OperationId: {OperationId}, IsCancellationRequested: {CancellationToken.IsCancellationRequested}, " + (System.IO.File.Exists(Destination) ? $"Destination is a file path: {new FileInfo(Destination).Length} bytes" : (Directory.Exists(Destination) ? "Destination is a directory path" : "Destination path is non-existent"));
        }
    }
}
