using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Tools;

namespace Sytetor.Backup.Desktop.Interoperability.Base.ExceptionHandling;

/// <summary>
/// Brings together processing and inspection, and adds a handler that reports through its boolean
/// result whether the exception was handled.
/// </summary>
public interface IExceptionHandler<TSubject> : IExceptionProcessor<TSubject>, IExceptionInspector<TSubject>
{
    public Task<bool> HandleActivityExceptionAsync(ActivityException<TSubject> exception);
}

/// <summary>
/// One overload takes any exception and the other an already-wrapped ActivityException, and both
/// produce an ActivityDirective for the caller to act on.
/// </summary>
public interface IExceptionInspector<TSubject>
{
    /// <summary>
    /// Attempts to inspect the exception.
    /// </summary>
    /// <param name="exception">The exception that occured</param>
    /// <returns>Removes the <see cref="ActivityException"/> sign and returns the as the inner exception</returns>
    public Task<ActivityDirective> InspectActivityExceptionAsync(Exception exception);

    /// <summary>
    /// Attempts to inspect the exception.
    /// </summary>
    /// <param name="activityException">The exception that occured</param>
    /// <returns>Removes the <see cref="ActivityException"/> sign and returns the as the inner exception</returns>
    public Task<ActivityDirective> InspectActivityExceptionAsync(ActivityException<TSubject> activityException);
}

/// <summary>
/// Turns an activity exception back into its subject value so that the subject can continue on
/// after the error.
/// </summary>
public interface IExceptionProcessor<TSubject>
{
    /// <summary>
    /// Processes an exception.
    /// </summary>
    /// <param name="exception">The exception</param>
    public Task<TSubject> ProcessActivityExceptionAsync(ActivityException<TSubject> exception);
}
