namespace Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;

/// <summary>
/// ByInstance is 0 and the factory default.
/// </summary>
public enum IndexAccessType
{
    ByInstance,
    ByReference,
    /// <summary>
    /// The names the discovery request factory and the discovery service use: whole entries, or
    /// index entry ids only.
    /// </summary>
    FullEntry = ByInstance,
    ByIndexEntryIdOnly = ByReference
}
