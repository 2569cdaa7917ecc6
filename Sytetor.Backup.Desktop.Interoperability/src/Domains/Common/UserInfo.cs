namespace Sytetor.Backup.Desktop.Interoperability.Domains.Common;

/// <summary>
/// The signed-in user's organisation as the status refresh records it.
/// </summary>
public class UserInfo
{
    public string AgentUserMail { get; set; }
    public string FullName { get; set; }
    public string Title { get; set; }
    public string TaxNumber { get; set; }
}
