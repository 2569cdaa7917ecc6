using System.Security.Cryptography;
using Autofac;
using AutoMapper;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Sytetor.Backup.Desktop.Configuration;
using Sytetor.Backup.Desktop.Configuration.Component.ConfigurationProvider;
using Sytetor.Backup.Desktop.Configuration.Context;
using Sytetor.Backup.Desktop.Configuration.Factory;
using Sytetor.Backup.Desktop.Configuration.Service;
using Sytetor.Backup.Desktop.DataAccess;
using Sytetor.Backup.Desktop.DataAccess.Component;
using Sytetor.Backup.Desktop.DataAccess.Context;
using Sytetor.Backup.Desktop.DataAccess.DatabaseContext;
using Sytetor.Backup.Desktop.DataAccess.Repository;
using Sytetor.Backup.Desktop.DataAccess.Service;
using Sytetor.Backup.Desktop.DataAccess.TypeMapping;
using Sytetor.Backup.Desktop.EventDispatcher.TPL;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component.Tools;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component.Utility;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.Factory;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Tools;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Logging;
using Sytetor.Backup.Desktop.Interoperability.Domains.Logging.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Security;
using Sytetor.Backup.Desktop.Interoperability.EventDispatcher;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using Sytetor.Backup.Desktop.Interoperability.TypeMappings;
using Sytetor.Backup.Desktop.Logging;
using Sytetor.Backup.Desktop.Logging.Service;
using Sytetor.Backup.Desktop.Security.Encryption;
using Xunit;

namespace Sytetor.Backup.Desktop.Tests;

/// <summary>
/// Tests of the core parts set the process-wide StaticContext and share the workspace, so they run one at a
/// time and apart from the tests of other collections.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public class CoreCollection
{
    public const string Name = "Core parts";
}

/// <summary>
/// The data access registrations of 015's Startup.RegisterDataAccessModule that the file-system tests' container
/// uses, and the removal of the workspace's databases.
/// </summary>
internal static class CoreContainer
{
    public static void RegisterDataAccessModule(ContainerBuilder builder)
    {
        builder.RegisterType<DataAccessModule>().As<IDataAccessModule>().SingleInstance();
        builder.RegisterType<DataAccessContext>().As<IDataAccessContext>().SingleInstance();
        builder.RegisterType<DataAccessObjectFactory>().As<IDataAccessObjectFactory>().SingleInstance();
        builder.RegisterType<DataAccessMessageFactory>().As<IDataAccessMessageFactory>().SingleInstance();
        builder.RegisterType<DataAccessEventFactory>().As<IDataAccessEventFactory>().SingleInstance();
        builder.RegisterType<DataAccessService>().As<IDataAccessService>().SingleInstance();
        builder.RegisterType<SqliteDatabaseUtility>().As<ISqliteDatabaseUtility>().SingleInstance();

        var dataManipulationOptions = new DataManipulationOptions
        {
            KeepConnectionAlive = false,
            SaveChanges = true,
            TrackEntityState = false,
            UpdateReferencedEntities = true,
            UseNewContextInstance = false,
            DefaultPropertyIgnoranceEnabled = true
        };
        builder.RegisterGeneric(typeof(DefaultDataEntityRepository2<,>)).As(typeof(IRepository<,>))
            .WithParameter("defaultDataManipulationOptions", dataManipulationOptions).InstancePerDependency();
        builder.RegisterGeneric(typeof(AlteredDataEntityRepository<,>)).As(typeof(IDataEntityRepository<,>))
            .WithParameter("defaultDataManipulationOptions", dataManipulationOptions).InstancePerDependency();
        builder.RegisterType<DefaultDbContext>().AsSelf().As<Microsoft.EntityFrameworkCore.DbContext>().InstancePerDependency();
        builder.RegisterType<QuartzDbContext>().AsSelf().InstancePerDependency();
    }

    /// <summary>
    /// Removes the workspace's databases, so the agent starts as on a new machine.
    /// </summary>
    public static void DeleteDatabases()
    {
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        // With the write-ahead log and its shared-memory file: a new database beside an old -shm that an open
        // connection still maps would be truncated under that connection.
        foreach (var name in new[] { "CloudBackup.App.db", "quartz.db" })
        foreach (var suffix in new[] { "", "-wal", "-shm" })
        {
            var path = Path.Join(IRuntimeInfo.WorkspacePathS, "Data", name + suffix);
            if (System.IO.File.Exists(path)) System.IO.File.Delete(path);
        }
    }
}
