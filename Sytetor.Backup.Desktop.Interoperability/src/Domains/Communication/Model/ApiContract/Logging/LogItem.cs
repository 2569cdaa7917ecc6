using Serilog.Events;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Logging;

/// <summary>
/// One log event as the HTTP log sink posts it (Timestamp, Level, RenderedMessage, Exception and
/// the enriched Properties); it is mapped to LogItemInfo before it is sent to the service.
/// </summary>
public class LogItem
{
    public DateTimeOffset Timestamp { get; set; }
    public LogEventLevel Level { get; set; }
    public string RenderedMessage { get; set; }
    public string Exception { get; set; }
    public LogItemProperties Properties { get; set; }
}
