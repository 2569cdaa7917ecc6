/*
 * Logging configuration: a minimum Microsoft.Extensions.Logging level and separate switches for
 * console, file and HTTP output.
 */
using Microsoft.Extensions.Logging;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Logging.Model
{
    public class LoggingSettings
    {
        public LogLevel MinimumLevel { get; set; }

        public bool LogToConsole { get; set; }

        public bool LogToFile { get; set; }

        public bool LogToHttp { get; set; }
    }
}
