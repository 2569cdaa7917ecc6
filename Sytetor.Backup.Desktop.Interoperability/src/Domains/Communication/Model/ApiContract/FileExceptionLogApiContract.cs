/*
 * Data models for reporting file exceptions: a snake-case record, a PascalCase record carrying the
 * same four values, and a summary holding V2 records with retry and file totals. The summary's
 * ToString calls each record's ToString in list order and wraps the result in brackets.
 */
using System.Collections.Generic;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract
{
    /// <summary>
    /// This is the main server communication data model.
    /// Updates submitted to backend layer must be in this schema.
    /// </summary>
    public class FileExceptionLogApiContract
    {
        /// <summary>
        /// Property names use snake case here, while FileExceptionLogApiContractV2 uses PascalCase
        /// for the same four values.
        /// </summary>
        public long file_exception_id { get; set; }
        public string path { get; set; }
        public int type { get; set; }
        public int count { get; set; }
    }
    
    /// <summary>
    /// Version 2.0 of FileExceptionLogApiContract
    /// </summary>
    public class FileExceptionLogApiContractV2
    {
        public long FileExceptionId { get; set; }
        public string Path { get; set; }
        public int Type { get; set; }
        public int Count { get; set; }
        
        public override string ToString()
        {
            return $"FileExceptionId: {FileExceptionId}, Path: {Path}, Type: {Type}, Count: {Count}";
        }
    }
    
    public class FileExceptionApiContractV2
    {
        public int TotalRetriedCount { get; set; }

        public int TotalFileCount { get; set; }

        public List<FileExceptionLogApiContractV2> Exceptions { get; set; }
        
        public override string ToString()
        {
            var exceptionLog = new System.Text.StringBuilder();

            // Each record's text is followed by a newline from AppendLine, so the closing bracket
            // ends up on its own line.
            foreach (var fileExceptionLogApiContractV2 in Exceptions)
            {
                exceptionLog.AppendLine(fileExceptionLogApiContractV2.ToString());
            }
            
            // Example: totals 2 and 5 with one record give "TotalRetriedCount: 2, TotalFileCount:
            // 5, Exceptions: [FileExceptionId: ..., Count: ..." then a newline and "]"; an empty
            // list gives "Exceptions: []".
            return $"TotalRetriedCount: {TotalRetriedCount}, TotalFileCount: {TotalFileCount}, Exceptions: [{exceptionLog}]";
        }
    }
}
