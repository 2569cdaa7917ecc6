/*
 * A filter configured with a string array that checks one extension.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Filter;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Common.Filter;

public interface IExtensionFilter : IFilter<string[]>
{
  bool IsValid(string extension);
}
