using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;
using Xunit;

namespace Sytetor.Backup.Desktop.Tests.Interoperability;

public class ConnectionTestResultTests
{
    /// <summary>
    /// Each database manager names the causes its own way; the user guidance code must still be the
    /// cause's one code.
    /// </summary>
    [Fact]
    public void ManagersNamesForOneCause_GiveThatCausesErrorCode()
    {
        Assert.Equal("DBE-CONN-AUTH", ConnectionTestResult.Fail(ConnectionErrorCategory.InvalidCredentials, "password").ErrorCode);
        Assert.Equal("DBE-CONN-NETWORK", ConnectionTestResult.Fail(ConnectionErrorCategory.ServerUnreachable, "refused").ErrorCode);
        Assert.Equal("DBE-CONN-GENERIC", ConnectionTestResult.Fail(ConnectionErrorCategory.Unknown, "other").ErrorCode);
        Assert.Null(ConnectionTestResult.Ok().ErrorCode);
    }
}
