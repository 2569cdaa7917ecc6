/*
 * Marker attribute that can be placed only on properties and carries no data of its own.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Security.Attribute
{
    [AttributeUsage(AttributeTargets.Property)]
    public class SecurityCriticalAttribute : System.Attribute
    {
    }
}
