using Sytetor.Backup.Desktop.Interoperability.Base.Filter;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Common.Filter;

/// <summary>
/// Filters file system entries by Name against a string array; callers read Mode and Value.
/// </summary>
public interface INameFilter : IFilter<string[]>
{
}
