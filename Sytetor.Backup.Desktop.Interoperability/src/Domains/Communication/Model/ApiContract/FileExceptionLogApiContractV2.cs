/*
 * PascalCase contract for one file exception log entry, with the same four values as the
 * snake_case version.
 */
using Sytetor.Backup.Desktop.Interoperability.Domains.FileException.Model;
using System;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract
{
    public class FileExceptionLogApiContractV2
    {
        public long FileExceptionId { get; set; }
        public string Path { get; set; }
        public int Type { get; set; }
        public int Count { get; set; }

        /// <summary>
        /// Yields text such as "FileExceptionId: 7, Path: C:\a.txt, Type: 2, Count: 3".
        /// </summary>
        public override string ToString()
        {
            return $"FileExceptionId: {FileExceptionId}, Path: {Path}, Type: {Type}, Count: {Count}";
        }
    }
}
