namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Logging;

/// <summary>
/// The properties every log event is enriched with by the logging service.
/// </summary>
public class LogItemProperties
{
    public string LogSourceName { get; set; }
    public string SourceVersion { get; set; }
    public string LogUnitName { get; set; }
    public Guid CorrelationId { get; set; }
    public Dictionary<string, string> Details { get; set; }
}
