/*
 * A filter over a long size that checks one size and exposes its numeric boundary type.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Filter;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Common.Filter;

public interface ISizeFilter : IFilter<long>
{
  FilterNumericBoundaryType BoundaryType { get; }
  bool IsValid(long size);
}
