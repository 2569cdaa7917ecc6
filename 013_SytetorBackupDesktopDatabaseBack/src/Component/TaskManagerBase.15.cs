using AutoMapper;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Component;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Entities;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.IService;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Model;
using System.Collections.Concurrent;

namespace Sytetor.Backup.Desktop.DatabaseBackup.Component
{
    public abstract partial class TaskManagerBase : EntityComponentBase<IDatabaseBackupContext>
    {
    }
}
