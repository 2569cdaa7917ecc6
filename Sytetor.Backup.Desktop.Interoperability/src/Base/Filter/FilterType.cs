/*
 * Kinds of filter, matching the four filter creators of the object factory.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Base.Filter;

public enum FilterType
{
    Name,
    Extension,
    Path,
    Size
}
