namespace Sytetor.Backup.Desktop.Interoperability.Extensions;

public static class StringExtensions
{
    /// <summary>
    /// Start of the time scale that locally unique ids count from.
    /// </summary>
    public static readonly DateTime LocallyUniqueIdGenerationEpoch = new(2020, 1, 1);

    /// <summary>
    /// An id of the given length made of the time passed since the epoch, counted in steps of the
    /// sensitivity (ticks per step) and written in base 36; ids taken within one step are equal.
    /// </summary>
    public static string GenerateLocallyUniqueId(DateTime epoch, Domains.Common.Model.IdUniquenessSensitivity sensitivity, DateTime date, int length)
    {
        var value = (date - epoch).Ticks / (long)sensitivity;
        var id = new System.Text.StringBuilder();
        do { id.Insert(0, "0123456789abcdefghijklmnopqrstuvwxyz"[(int)(value % 36)]); value /= 36; } while (value > 0);
        return id.ToString().PadLeft(length, '0')[^length..];
    }

    /// <summary>
    /// Null for a null or empty string, so "value.ToNullIfEmpty() ?? fallback" keeps the fallback.
    /// </summary>
    public static string? ToNullIfEmpty(this string? value) => string.IsNullOrEmpty(value) ? null : value;
}
