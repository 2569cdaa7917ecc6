namespace Sytetor.Backup.Desktop.Interoperability.Domains.Common
{
    /// <summary>
    /// Settings of the agent's core that the folder monitor reads: each file extension with the
    /// temporary extensions an editor saves it under (e.g. ".docx" with ".tmp").
    /// </summary>
    public class CoreApiConfiguration
    {
        public Dictionary<string, List<string>> MutatingFileExtensions { get; set; } = new();
    }
}
