/*
 * Reports a file download operation: its type, base, shift and delta operation strings, a status
 * string and a creation time, all bound by their own names.
 */
using System;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.File
{
    public class FileDownloadInfo
    {
        public string OperationType { get; set; }
        public string BaseOperation { get; set; }
        public string ShiftOperation { get; set; }
        public string DeltaOperation { get; set; }
        public string Status { get; set; }
        public DateTimeOffset CreatedAt { get; set; }
    }
}
