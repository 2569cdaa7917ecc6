/*
 * Extends the module data manager contract with one asynchronous, bool-returning schedule-repair
 * call.
 */
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Component;

namespace Sytetor.Backup.Desktop.DatabaseBackup.Component;

public interface IDatabaseModuleDataManager : IModuleDataManager
{
    Task<bool> FixSchedulesAsync();
}
