/*
 * Describes one download by file record, download type, destination path, retry count and
 * cancellation token, and formats all of these into a diagnostic string.
 */
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using System.IO;
using System.Threading;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Models
{
    public class DownloadRequest
    {
        public string OperationId { get; set; }
        public DownloadType Type { get; set; }
        public string Destination { get; set; }
        public Interoperability.Domains.DataAccess.Model.File File { get; set; }
        public int NumberOfRetries { get; set; }
        public CancellationToken CancellationToken { get; set; }

        public override string ToString()
        {
            var result = $"File: {File}, Download Type: {Type}, Destination: {Destination}, OperationId: {OperationId}, IsCancellationRequested: {CancellationToken.IsCancellationRequested}, ";
            // Checks the disk each time it is called: an existing file adds its current byte
            // length, an existing directory or a missing path adds a fixed note.
            result += System.IO.File.Exists(Destination) ?
                $"Destination is a file path: {new FileInfo(Destination).Length} bytes" :
                Directory.Exists(Destination) ?
                    "Destination is a directory path" :
                    "Destination path is non-existent"
            ;

            return result;
        }
    }
}
