using System;

namespace Sytetor.Backup.Desktop.Interoperability.Extensions
{
    /// <summary>
    /// Case-insensitive substring search along the exception and its InnerException chain.
    /// Aggregate inner lists are not searched.
    /// </summary>
    public static class ExceptionExtension
    {
        /// <summary>
        /// Determines whether exception or inner exceptions contain certain string message.
        /// </summary>
        /// <param name="exception">Exception to look into.</param>
        /// <param name="message">String message to search for.</param>
        /// <returns>Boolean indicating result of the search process.</returns>
        public static bool ContainsMessage(this Exception exception, string message)
        {
            if (exception == null || message == null) return false;

            if (exception.Message.IndexOf(message, StringComparison.OrdinalIgnoreCase) >= 0) return true;

            //**
            //** Check inner exceptions.
            //**
            for (var ex = exception.InnerException; ex != null; ex = ex.InnerException)
                if (ex.Message.IndexOf(message, StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;

            //**
            //** Nothing found.
            //**
            return false;
        }
    }
}
