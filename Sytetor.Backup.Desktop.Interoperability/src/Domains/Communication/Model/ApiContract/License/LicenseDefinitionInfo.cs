namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.License;

/// <summary>
/// Definition (product) a licence record refers to. No member of it is read by the client.
/// </summary>
public class LicenseDefinitionInfo
{
}
