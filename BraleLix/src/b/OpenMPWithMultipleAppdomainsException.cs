/*
 * Declares a parameterless exception for OpenMP use with multiple application domains, carrying no
 * message or data of its own.
 */
using System;
using System.Runtime.ConstrainedExecution;
using System.Runtime.Serialization;
using System.Security;

namespace b
{
	[Serializable]
	internal class OpenMPWithMultipleAppdomainsException : System.Exception
	{
		protected OpenMPWithMultipleAppdomainsException(SerializationInfo info, StreamingContext context) : base(info, context)
		{
		}

		public OpenMPWithMultipleAppdomainsException()
		{
		}
	}
}
