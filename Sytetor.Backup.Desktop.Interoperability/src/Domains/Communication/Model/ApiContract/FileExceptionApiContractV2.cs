/*
 * Summarizes file exceptions with retried and total counts and a list of individual exception
 * entries. ToString flattens this for logging.
 */
using Sytetor.Backup.Desktop.Interoperability.Domains.FileException.Model;
using System.Collections.Generic;
using System.Text;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract
{
    public class FileExceptionApiContractV2
    {
        public int TotalRetriedCount { get; set; }
        public int TotalFileCount { get; set; }
        public List<FileExceptionLogApiContractV2> Exceptions { get; set; }

        /// <summary>
        /// Exceptions must be non-null, because the loop enumerates it directly.
        /// </summary>
        public override string ToString()
        {
            var builder = new StringBuilder();
            // Each entry goes on its own line, so the bracketed list ends with a trailing newline
            // before the closing bracket.
            foreach (var exception in Exceptions)
            {
                builder.AppendLine(exception.ToString());
            }
            return $"TotalRetriedCount: {TotalRetriedCount}, TotalFileCount: {TotalFileCount}, Exceptions: [{builder.ToString()}]";
        }
    }
}
