/*
 * Bit flags for diagnostics; All sets both bits, giving 3.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.Common.Model;
[Flags]
public enum DiagnosticsCategory
{
    Default = 0,
    Synchronization = 1 << 0,
    Download = 1 << 1,
    All = Synchronization | Download
}
