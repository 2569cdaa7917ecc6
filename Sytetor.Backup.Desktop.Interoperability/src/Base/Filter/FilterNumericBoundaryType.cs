/*
 * Whether a numeric filter value acts as an upper or a lower boundary.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Base.Filter;

public enum FilterNumericBoundaryType
{
    UpperBoundary,
    LowerBoundary
}
