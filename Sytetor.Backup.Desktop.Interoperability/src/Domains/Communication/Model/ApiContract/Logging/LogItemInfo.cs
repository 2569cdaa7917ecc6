/*
 * One log entry: source and unit names, correlation id, timestamp text, Serilog level, message,
 * exception text and string details.
 */
using Serilog.Events;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Logging;

public class LogItemInfo
{

    public string LogSourceName { get; set; }
    public string SourceVersion { get; set; }
    public string LogUnitName { get; set; }
    public Guid CorrelationId { get; set; }
    /// <summary>
    /// A string, so its format is whatever the producer writes.
    /// </summary>
    public string TimeStamp { get; set; }
    public LogEventLevel LogLevel { get; set; }
    public string Message { get; set; }
    public string ExceptionDetails { get; set; }
    public Dictionary<string, string> Details { get; set; }
}
