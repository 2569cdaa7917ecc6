// Stand-in for the SharpShell library (not served here): the icon-overlay base class, the
// registration attribute and the shell interop types that the overlay plug-in uses, and the overlay identifier
// interface through which the host (Explorer) asks a handler about a path.
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using SharpShell.Interop;

namespace SharpShell.Attributes
{
    /// <summary>The name under which a shell extension is registered.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class RegistrationNameAttribute : Attribute
    {
        public RegistrationNameAttribute(string registrationName)
        {
            RegistrationName = registrationName;
        }

        public string RegistrationName { get; }
    }
}

namespace SharpShell.Interop
{
    /// <summary>File attributes the host passes with a path.</summary>
    [Flags]
    public enum FILE_ATTRIBUTE : uint
    {
        FILE_ATTRIBUTE_DIRECTORY = 0x10,
        FILE_ATTRIBUTE_NORMAL = 0x80,
    }

    /// <summary>What the host calls on an icon-overlay handler.</summary>
    [ComVisible(true)]
    public interface IShellIconOverlayIdentifier
    {
        /// <summary>S_OK (0) when the overlay is shown for the path, S_FALSE (1) when not.</summary>
        int IsMemberOf([MarshalAs(UnmanagedType.LPWStr)] string pwszPath, FILE_ATTRIBUTE dwAttrib);
    }
}

namespace SharpShell.SharpIconOverlayHandler
{
    /// <summary>Base class of an icon-overlay handler.</summary>
    public abstract class SharpIconOverlayHandler : IShellIconOverlayIdentifier
    {
        protected abstract int GetPriority();

        protected abstract bool CanShowOverlay(string path, FILE_ATTRIBUTE attributes);

        protected abstract Icon GetOverlayIcon();

        int IShellIconOverlayIdentifier.IsMemberOf(string pwszPath, FILE_ATTRIBUTE dwAttrib)
        {
            return CanShowOverlay(pwszPath, dwAttrib) ? 0 : 1;
        }
    }
}
