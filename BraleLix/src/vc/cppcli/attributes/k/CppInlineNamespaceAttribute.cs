/*
 * Declares a repeatable assembly attribute that discards its string argument.
 */
using System;

namespace vc.cppcli.attributes.k
{
	[AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
	internal class CppInlineNamespaceAttribute : Attribute
	{
		public CppInlineNamespaceAttribute(string A_0)
		{
		}
	}
}
