namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.File;

/// <summary>
/// Generic operation status, with OperationId sent as a string.
/// </summary>
public class FileOperationInfo
{
    public string OperationType { get; set; }
    public string OperationId { get; set; }
    public string Status { get; set; }
    public DateTime CreatedAt { get; set; }
}
