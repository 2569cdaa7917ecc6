using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.Models
{
    /// <summary>
    /// Describes one version to be produced. Both the streams and the content generator are
    /// optional.
    /// </summary>
    public class VersionInfo
    {
        public VersionType VersionType { get; set; }
        public VersionContentType ContentType { get; set; }
        public string VersionPath { get; set; }
        public string VersionHash { get; set; }
        public long VersionLength { get; set; }
        public long RealLength { get; set; }
        public string SignaturePath { get; set; }

        /// <summary>
        /// This property can be used when a document folder based versioning policy has been chosen. This is a unique identifier for each folder. Then when the document has been deleted and an update
        /// operation has been requested, this property will be used to track the object. If there wasn't a uuid tracking approach, the document with the new name would be handled as a completely new
        /// document.
        /// </summary>
        public Guid? Uuid { get; set; }
        public int VersionNumber { get; set; }
        public Stream VersionStream { get; set; }
        public Stream SignatureStream { get; set; }
        /// <summary>
        /// The delegate receives two streams and a token, and returns a length as a long.
        /// </summary>
        public Func<Stream, Stream, CancellationToken, Task<long>> VersionContentGenerator { get; set; }
    }
}
