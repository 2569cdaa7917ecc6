/*
 * Whether a filter's values are allowed (white list) or excluded (black list).
 */
namespace Sytetor.Backup.Desktop.Interoperability.Base.Filter;

public enum FilterMode
{
    WhiteList,
    BlackList
}
