namespace Sytetor.Backup.Desktop.Interoperability.Utility;

/// <summary>
/// The operating system's users as the installation and the known-folder lookups see them: user
/// names are written DOMAIN\user.
/// </summary>
public static class OsEnvironment
{
    /// <summary>
    /// The users signed in on this machine, less the given service accounts (compared without case,
    /// with or without the domain part).
    /// </summary>
    public static IEnumerable<string> DetectCandidateCurrentUsers(IEnumerable<string> excludedAccounts)
    {
        var user = $"{Environment.UserDomainName}\\{Environment.UserName}";
        return excludedAccounts.Any(account => account.Equals(user, StringComparison.OrdinalIgnoreCase) || account.Equals(Environment.UserName, StringComparison.OrdinalIgnoreCase))
            ? []
            : [user];
    }

    /// <summary>
    /// A special folder's path in the given user's profile, next to the current user's profile.
    /// </summary>
    public static string GetFolderPath(string userName, Environment.SpecialFolder folder)
    {
        var path = Environment.GetFolderPath(folder);
        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var name = userName[(userName.IndexOf('\\') + 1)..];
        return name.Equals(Environment.UserName, StringComparison.OrdinalIgnoreCase) || !path.StartsWith(profile)
            ? path
            : Path.Join(Path.GetDirectoryName(profile), name, path[profile.Length..]);
    }
}
