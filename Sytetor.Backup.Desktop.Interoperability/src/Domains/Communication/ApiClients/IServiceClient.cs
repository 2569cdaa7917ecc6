namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;

/// <summary>
/// Marks a client of the cloud service; every API client contract extends it.
/// </summary>
public interface IServiceClient
{
}
