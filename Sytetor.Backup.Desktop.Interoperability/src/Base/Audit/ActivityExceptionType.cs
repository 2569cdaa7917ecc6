/*
 * Lists kinds of activity failure as sequential values from 0, with DefaultActivityException as
 * the default.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Base.Audit
{

    /// <summary>
    /// Kind of failure an ActivityException reports; DefaultActivityException is the zero value.
    /// </summary>
    public enum ActivityExceptionType
    {
        DefaultActivityException,
        Abort,
        ActivityFailure,
        Application,
        Conflict,
        Critical,
        CustomException,
        DataRelated,
        Domain,
        EntryNotFound,
        Error,
        Errorneous,
        Handled,
        Initialization,
        InvalidArguments,
        InvalidInput,
        InvalidOperation,
        JudgmentalUnprocessable,
        NetworkError,
        NoAccess,
        NotFound,
        NotImplemented,
        Owned,
        Recoverable,
        UnAuthorized,
        /// <summary>
        /// Set explicitly to 401, which breaks the sequence: UnauthorizedAccess becomes 402, while
        /// UnAuthorized above is 24.
        /// </summary>
        Unauthorized = 401,
        UnauthorizedAccess
    }
}
