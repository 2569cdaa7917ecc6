/*
 * Extends ModuleLoadException with a second, nested exception and keeps it across serialization:
 * GetObjectData writes it under the key NestedException and the serialization constructor reads it
 * back under that same key. ToString lays out the type, the message, and the primary and nested
 * exceptions in marked blocks.
 */
using System;
using System.Runtime.ConstrainedExecution;
using System.Runtime.Serialization;
using System.Security;

namespace b
{
	[Serializable]
	internal class ModuleLoadExceptionHandlerException : ModuleLoadException
	{
		protected ModuleLoadExceptionHandlerException(SerializationInfo info, StreamingContext context) : base(info, context)
		{
			this.NestedException = (System.Exception)info.GetValue("NestedException", typeof(System.Exception));
		}

		public ModuleLoadExceptionHandlerException(string message, System.Exception innerException, System.Exception nestedException) : base(message, innerException)
		{
			this.NestedException = nestedException;
		}

		public System.Exception NestedException { get; set; }

		public override string ToString()
		{
			// A missing inner or nested exception prints as an empty block rather than failing on
			// null.
			string arg = (base.InnerException != null) ? base.InnerException.ToString() : string.Empty;
			string arg2 = (this.NestedException != null) ? this.NestedException.ToString() : string.Empty;
			return string.Format("\n{0}: {1}\n--- Start of primary exception ---\n{2}\n--- End of primary exception ---\n\n--- Start of nested exception ---\n{3}\n--- End of nested exception ---\n", new object[]
			{
				base.GetType(),
				(base.Message != null) ? base.Message : string.Empty,
				(arg != null) ? arg : string.Empty,
				(arg2 != null) ? arg2 : string.Empty
			});
		}

		[SecurityCritical]
		public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			base.GetObjectData(info, context);
			// This key must match the one read in the serialization constructor, or the nested
			// exception is lost on deserialization.
			info.AddValue("NestedException", this.NestedException, typeof(System.Exception));
		}

		private const string formatString = "\n{0}: {1}\n--- Start of primary exception ---\n{2}\n--- End of primary exception ---\n\n--- Start of nested exception ---\n{3}\n--- End of nested exception ---\n";
	}
}
