namespace Sytetor.Backup.Desktop.Interoperability.Utility.ExtensionMethods;

/// <summary>
/// Text forms of hash values, in the lower-case hex that file hashes are stored in.
/// </summary>
public static class Conversion
{
    public static string ToString(byte[] bytes) => Convert.ToHexStringLower(bytes);
}
