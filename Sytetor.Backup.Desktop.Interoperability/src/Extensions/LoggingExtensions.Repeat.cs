/*
 * Extension methods that write exceptions, component information and notifications to an ILogger.
 * Log flattens an exception chain into one line of at most 1000 characters and uses
 * IRuntimeInfo.CentralLoggerS when no logger is given. The information and notification methods
 * find their caller by reading a fixed depth of the current stack trace, so they depend on how
 * deep the call chain is.
 */
using System;
using System.Diagnostics;
using System.Linq;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Notification;

namespace Sytetor.Backup.Desktop.Interoperability.Extensions
{
	public static class LoggingExtensions
	{
		public static void Log(this Exception exception, string exceptionHeader = "Generic exception!", ILogger logger = null, IComponent component = null)
		{
			// The message is the header followed by every message Recurse yields along
			// InnerException, joined with " >>> ". For example, header "Save failed" with an outer
			// "A" and inner "B" gives "Save failed >>> A >>> B" if Recurse yields outer first. The
			// result is then cut to its first 1000 characters.
			string exceptionMessage = (exceptionHeader ?? "Generic exception!") + " >>> " + string.Join(" >>> ", from ex in (from item in exception.Recurse((Exception item) => item.InnerException)
					select item.Message)
				select ex);
			(logger ?? IRuntimeInfo.CentralLoggerS).LogError(exception, "{fixedLengthCustomException}", exceptionMessage.Substring(0, Math.Min(exceptionMessage.Length, 1000)));
		}

		public static void LogComponentError(this ILogger logger, Exception exception, IComponent component, string alternativeExceptionMessage = "Unknown exception!")
		{
			if (!string.IsNullOrWhiteSpace(exception.Message))
			{
				_ = exception.Message;
			}
			logger.LogError(exception, "{ExceptionMessage}", alternativeExceptionMessage);
		}

		public static void LogComponentInformation(this ILogger logger, string information)
		{
			// Frame 5 is a fixed depth, so wrapping or inlining calls changes which method gets
			// reported.
			System.Reflection.MethodBase callerMethod = new StackTrace().GetFrame(5).GetMethod();
			logger.LogInformation("Service method '{callerMethodDeclaringTypeFullName}.{callerMethodName}' informs: '{information}'", callerMethod?.DeclaringType?.FullName, callerMethod?.Name, information);
		}

		public static Notification LogComponentNotification(this ILogger logger, Notification notification)
		{
			// Frame 5 is used here as in LogComponentInformation.
			StackFrame callerMethod = new StackTrace().GetFrame(5);
			// Casting Type straight to LogLevel requires notification types to share LogLevel's
			// numeric values.
			logger.Log((LogLevel)notification.Type, $"Notification - \r\nMethod: '{callerMethod.GetMethod().Name}', \r\nId: '{notification.Id}',\r\nSource: '{notification.Source.GetType().FullName}', \r\nTarget: '{notification.Target}', \r\nType: '{notification.Type}', \r\nDate: '{notification.DateTime}', \r\nHeader: '{notification.Header}', \r\nContent: '{notification.Id}'");
			// The same instance is returned so the call can be chained.
			return notification;
		}
	}
}
