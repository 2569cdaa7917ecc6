namespace Sytetor.Backup.Desktop.Interoperability.Extensions;

public static class StringExtensions
{
    /// <summary>
    /// Null for a null or empty string, so "value.ToNullIfEmpty() ?? fallback" keeps the fallback.
    /// </summary>
    public static string? ToNullIfEmpty(this string? value) => string.IsNullOrEmpty(value) ? null : value;
}
