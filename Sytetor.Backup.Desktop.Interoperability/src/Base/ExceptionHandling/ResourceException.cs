/*
 * Component exception that carries two enum values besides the message; the constructor only
 * forwards source, message and inner exception to the base.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;

namespace Sytetor.Backup.Desktop.Interoperability.Base.ExceptionHandling
{
    public class ResourceException<TResource, TException> : ComponentExceptionBase
        where TResource : Enum
        where TException : Enum
    {
        public ResourceException(IComponent source, string exceptionMessage, Exception innerException = null)
            : base(source, exceptionMessage, innerException)
        {
        }

        /// <summary>
        /// Neither enum property is set by the constructor, so each holds its enum's default value
        /// until a caller assigns it.
        /// </summary>
        public TResource Activity { get; set; }
        public TException Type { get; set; }
    }
}
