using Sytetor.Backup.Desktop.Interoperability.Base.Filter;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Common.Filter;

/// <summary>
/// Compares a size against Value. BoundaryType chooses the side of the boundary and Mode flips it.
/// </summary>
public class SizeFilter : Filter<long>, ISizeFilter
{
    public FilterNumericBoundaryType BoundaryType { get; set; }

    public bool IsValid(long size)
    {
        if (Mode == FilterMode.WhiteList)
        {
            // Example: WhiteList with UpperBoundary and Value 100 passes 100 and fails 101.
            return BoundaryType == FilterNumericBoundaryType.UpperBoundary ? size <= Value : size >= Value;
        }
        // BlackList flips the side but keeps the comparison inclusive, so a size equal to Value
        // passes in both modes.
        return BoundaryType == FilterNumericBoundaryType.UpperBoundary ? size >= Value : size <= Value;
    }
}
