namespace Sytetor.Backup.Desktop.Interoperability.Utility;

/// <summary>
/// Bytes (hashes, cipher text) as text and back: lower-case hex, as the hashes in the file-system extensions.
/// </summary>
public static class Conversion
{
    public static string ToString(byte[] bytes) => Convert.ToHexStringLower(bytes);

    public static byte[] ToByteArray(string text) => Convert.FromHexString(text);
}
