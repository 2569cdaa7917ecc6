/*
 * Lets a module clean up corrupt data asynchronously and report whether that has been done.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.Common.Component;

public interface IModuleDataManager
{
  Task<bool> CleanUpCorruptDataAsync();
  bool IsCorruptDataProcessed { get; }
}
