using System.Text.RegularExpressions;

namespace Sytetor.Backup.Desktop.Interoperability.Extensions;

/// <summary>
/// Connection strings as they may be logged: the password value is replaced by the mask character.
/// </summary>
public static class ConnectionStringExtensions
{
    public static string TrimPassword(this string connectionString, char mask)
    {
        return Regex.Replace(connectionString, @"((?:Password|Pwd)\s*=\s*)[^;]*", match => match.Groups[1].Value + new string(mask, 8), RegexOptions.IgnoreCase);
    }
}
