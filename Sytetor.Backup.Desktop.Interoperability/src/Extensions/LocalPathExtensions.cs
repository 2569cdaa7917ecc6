namespace Sytetor.Backup.Desktop.Interoperability.Extensions;

public static class LocalPathExtensions
{
    /// <summary>
    /// The path itself when it is a fully qualified local path, otherwise null.
    /// </summary>
    public static string? ToValidLocalPathOrNull(this string? path)
        => !string.IsNullOrWhiteSpace(path) && Path.IsPathFullyQualified(path) && !path.StartsWith(@"\\") ? path : null;
}
