/*
 * Extension methods that write exceptions, informational messages and notifications to an ILogger.
 * Exception logging joins the messages along the inner-exception chain, while the information and
 * notification methods read a frame of a fresh stack trace to name a calling method.
 */
using System.Diagnostics;
using System.Reflection;
using Microsoft.Extensions.Logging;
using Notification = Sytetor.Backup.Desktop.Interoperability.Domains.Common.Notification.Notification;

namespace Sytetor.Backup.Desktop.Interoperability.Extensions;

public static class LoggingExtensions
{
    public static void Log(this Exception exception, string exceptionHeader = "Generic exception!", ILogger logger = default, Base.Encapsulation.Component.IComponent component = default)
    {
        // Produces text like "Header >>> outer message >>> inner message". A null header falls
        // back to the default text, the next line cuts the text to at most 1000 characters, and
        // the central logger is used when none is passed.
        var message = $"{(exceptionHeader ?? "Generic exception!")} >>> {string.Join(" >>> ", exception.Recurse(item => item.InnerException).Select(ex => ex.Message))}";
        (logger ?? Domains.Common.IRuntimeInfo.CentralLoggerS).LogError(exception, "{fixedLengthCustomException}", message[..Math.Min(message.Length, 1000)]);
    }
    public static void LogComponentError(this ILogger logger, Exception exception, Base.Encapsulation.Component.IComponent component, string alternativeExceptionMessage = "Unknown exception!")
    {
        string exceptionMessage = !String.IsNullOrWhiteSpace(exception.Message) ? exception.Message : alternativeExceptionMessage;
        logger.LogError(exception, "{ExceptionMessage}", exceptionMessage);
    }

    public static void LogComponentInformation(this ILogger logger, string information)
    {
        // Frame 5 is five calls above this method, so the logged name depends on how deep the call
        // sits.
        var callerMethod = new StackTrace().GetFrame(5).GetMethod();
        logger.LogInformation("Service method '{callerMethodDeclaringTypeFullName}.{callerMethodName}' informs: '{information}'", callerMethod?.DeclaringType?.FullName, callerMethod?.Name, information);
    }
    public static Notification LogComponentNotification(this ILogger logger, Notification notification)
    {
        var callerFrame = new StackTrace().GetFrame(5);
        // The notification's Type value is cast directly to LogLevel, so its numbers pick the log
        // level.
        logger.Log((LogLevel)notification.Type, $"Notification - \r\nMethod: '{callerFrame.GetMethod().Name}', \r\nId: '{notification.Id}',\r\nSource: '{notification.Source.GetType().FullName}', \r\nTarget: '{notification.Target}', \r\nType: '{notification.Type}', \r\nDate: '{notification.DateTime}', \r\nHeader: '{notification.Header}', \r\nContent: '{notification.Id}'");
        return notification;
    }
}
