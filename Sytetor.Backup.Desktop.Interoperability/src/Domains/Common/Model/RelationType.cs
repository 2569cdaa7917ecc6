/*
 * Relation kinds with explicit values 0 to 3; None is the default.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.Common.Model;

public enum RelationType
{
    None = 0,
    Parent = 1,
    Self = 2,
    Child = 3
}
