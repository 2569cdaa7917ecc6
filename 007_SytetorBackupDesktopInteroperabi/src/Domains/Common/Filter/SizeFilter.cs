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
        if (Mode == FilterMode.Include)
        {
            // Example: Include with LessThanOrEqual and Value 100 passes 100 and fails 101.
            return BoundaryType == FilterNumericBoundaryType.LessThanOrEqual ? size <= Value : size >= Value;
        }
        // Exclude flips the side but keeps the comparison inclusive, so a size equal to Value
        // passes in both modes.
        return BoundaryType == FilterNumericBoundaryType.LessThanOrEqual ? size >= Value : size <= Value;
    }
}
