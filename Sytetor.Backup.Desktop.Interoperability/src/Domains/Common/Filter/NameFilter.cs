/*
 * Inherits the string-array filter and adds no members or matching.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Filter;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Common.Filter;

internal class NameFilter : Filter<string[]>, INameFilter
{
}
