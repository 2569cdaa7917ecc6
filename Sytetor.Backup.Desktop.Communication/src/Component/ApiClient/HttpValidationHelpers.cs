namespace Sytetor.Backup.Desktop.Communication.Component.ApiClient;

/// <summary>
/// Header value check used by <see cref="ApiClientRequest"/>: trims surrounding white space and
/// refuses control characters (a header value must not break into a new line).
/// </summary>
internal static class HttpValidationHelpers
{
    public static string CheckBadHeaderValueChars(string value)
    {
        value = value.Trim(' ', '\t', '\r', '\n');
        if (value.Any(c => c == 127 || (c < ' ' && c != '\t')))
            throw new ArgumentException("The header value contains invalid characters.", nameof(value));
        return value;
    }
}
