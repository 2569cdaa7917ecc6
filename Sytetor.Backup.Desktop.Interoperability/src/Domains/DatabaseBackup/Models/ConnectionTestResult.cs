/*
 * Carries the outcome of a database connection test. Ok() builds a success with Category None, and
 * Fail() builds a failure with a category, a message and an optional exception. ErrorCode turns
 * the category into a fixed code string to show the user.
 */
using System;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;

public class ConnectionTestResult
{
    public bool Success { get; init; }
    public ConnectionErrorCategory Category { get; init; }
    public string Message { get; init; }
    public Exception InnerException { get; init; }
    
    // Error code mapping for user guidance
    public string ErrorCode => Category switch
    {
        ConnectionErrorCategory.InstanceNotFound => "DBE-CONN-INSTANCE",
        ConnectionErrorCategory.AuthenticationFailed => "DBE-CONN-AUTH",
        ConnectionErrorCategory.NetworkUnreachable => "DBE-CONN-NETWORK",
        ConnectionErrorCategory.Generic => "DBE-CONN-GENERIC",
        _ => null
    };

    /// <summary>
    /// On success, Message and InnerException stay null, and ErrorCode is also null because None
    /// falls to the default case of the switch.
    /// </summary>
    public static ConnectionTestResult Ok() => new() { Success = true, Category = ConnectionErrorCategory.None };
    public static ConnectionTestResult Fail(ConnectionErrorCategory category, string message, Exception inner = null) => new()
    {
        Success = false,
        Category = category,
        Message = message,
        InnerException = inner
    };
}
