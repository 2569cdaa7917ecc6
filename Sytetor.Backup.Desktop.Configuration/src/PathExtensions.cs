namespace Sytetor.Backup.Desktop.Configuration;

public static class PathExtensions
{
    /// <summary>
    /// The stored path when it is a full local path with no invalid characters; otherwise null, so the caller's default applies.
    /// </summary>
    public static string? ToValidLocalPathOrNull(this string? path)
        => !string.IsNullOrWhiteSpace(path) && Path.IsPathFullyQualified(path) && path.IndexOfAny(Path.GetInvalidPathChars()) < 0 ? path : null;
}
