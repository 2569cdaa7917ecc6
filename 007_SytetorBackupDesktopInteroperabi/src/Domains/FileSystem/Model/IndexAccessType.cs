namespace Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;

/// <summary>
/// ByInstance is 0 and the factory default.
/// </summary>
public enum IndexAccessType
{
    ByInstance,
    ByReference
}
