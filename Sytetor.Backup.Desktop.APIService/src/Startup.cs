/*
 * Sets up the ASP.NET Core host: ConfigureServices adds controllers and a default CORS policy, and
 * ConfigureContainer fills an Autofac ContainerBuilder through one static Register method per
 * module, mostly as single shared instances. When the container is built, a callback stores the
 * root scope in StaticContext, requests the event-bus topics, and then synchronously starts the
 * logging module and the application manager. Configure runs after that. It builds the middleware
 * pipeline and initialises the USNBackup utility and its journals. InitAllJournals resolves
 * through StaticContext, so it depends on the build callback having run first.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.EntityFrameworkCore;
using Autofac;
using AutoMapper;
using AutoMapper.Extensions.ExpressionMapping;
using Newtonsoft.Json;
using Quartz.Spi;
using Sytetor.Backup.Desktop.APIService.TypeMappings;
using Sytetor.Backup.Desktop.ApplicationManager;
using Sytetor.Backup.Desktop.ApplicationManager.Component;
using Sytetor.Backup.Desktop.ApplicationManager.Context;
using Sytetor.Backup.Desktop.ApplicationManager.Factory;
using Sytetor.Backup.Desktop.ApplicationManager.Service;
using Sytetor.Backup.Desktop.Archive;
using Sytetor.Backup.Desktop.Archive.Components;
using Sytetor.Backup.Desktop.Archive.Contexts;
using Sytetor.Backup.Desktop.Archive.Factories;
using Sytetor.Backup.Desktop.Archive.Services;
using Sytetor.Backup.Desktop.Communication;
using Sytetor.Backup.Desktop.Communication.ApiClients;
using Sytetor.Backup.Desktop.Communication.Component.ApiClient;
using Sytetor.Backup.Desktop.Communication.Context;
using Sytetor.Backup.Desktop.Communication.Factory;
using Sytetor.Backup.Desktop.Communication.Service;
using Sytetor.Backup.Desktop.Communication.TypeMapping;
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
using Sytetor.Backup.Desktop.DatabaseBackup;
using Sytetor.Backup.Desktop.DatabaseBackup.Component;
using Sytetor.Backup.Desktop.DatabaseBackup.Context;
using Sytetor.Backup.Desktop.DatabaseBackup.Factory;
using Sytetor.Backup.Desktop.DatabaseBackup.Service;
using Sytetor.Backup.Desktop.EmailBackup;
using Sytetor.Backup.Desktop.EmailBackup.Context;
using Sytetor.Backup.Desktop.EmailBackup.Factory;
using Sytetor.Backup.Desktop.EmailBackup.Service;
using Sytetor.Backup.Desktop.EventDispatcher.TPL;
using Sytetor.Backup.Desktop.FileSystem;
using Sytetor.Backup.Desktop.FileSystem.Component.DiskManager;
using Sytetor.Backup.Desktop.FileSystem.Component.FileSystemEntryFilterer;
using Sytetor.Backup.Desktop.FileSystem.Component.FileSystemEntryManager;
using Sytetor.Backup.Desktop.FileSystem.Component.FileSystemSearcher;
using Sytetor.Backup.Desktop.FileSystem.Component.PhysicalFileSystemDiscoverer;
using Sytetor.Backup.Desktop.FileSystem.Context;
using Sytetor.Backup.Desktop.FileSystem.Factory;
using Sytetor.Backup.Desktop.FileSystem.Service;
using Sytetor.Backup.Desktop.FolderBackup;
using Sytetor.Backup.Desktop.FolderBackup.Components;
using Sytetor.Backup.Desktop.FolderBackup.Components.DataCorrection;
using Sytetor.Backup.Desktop.FolderBackup.Components.Diagnostics;
using Sytetor.Backup.Desktop.FolderBackup.Components.FileSystem;
using Sytetor.Backup.Desktop.FolderBackup.Configurations;
using Sytetor.Backup.Desktop.FolderBackup.Contexts;
using Sytetor.Backup.Desktop.FolderBackup.Factories;
using Sytetor.Backup.Desktop.FolderBackup.Services;
using Sytetor.Backup.Desktop.FolderBackup.V2;
using Sytetor.Backup.Desktop.FolderBackup.V2.SynchronizationStrategies;
using Sytetor.Backup.Desktop.InstallationManager;
using Sytetor.Backup.Desktop.InstallationManager.Context;
using Sytetor.Backup.Desktop.InstallationManager.Factory;
using Sytetor.Backup.Desktop.InstallationManager.Service;
using Sytetor.Backup.Desktop.Integration;
using Sytetor.Backup.Desktop.Integration.Context;
using Sytetor.Backup.Desktop.Integration.Factory;
using Sytetor.Backup.Desktop.Integration.Service;
using Sytetor.Backup.Desktop.Integration.TypeMapping;
using Sytetor.Backup.Desktop.Interoperability.Base.Context;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component.Tools;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component.Utility;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.ExceptionHandling;
using Sytetor.Backup.Desktop.Interoperability.Base.Factory;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model.Event;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Archive;
using Sytetor.Backup.Desktop.Interoperability.Domains.Archive.Contexts;
using Sytetor.Backup.Desktop.Interoperability.Domains.Archive.Factories;
using Sytetor.Backup.Desktop.Interoperability.Domains.Archive.Services;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Interaction;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Tools;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Service;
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
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.EmailBackup;
using Sytetor.Backup.Desktop.Interoperability.Domains.EmailBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.EmailBackup.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.EmailBackup.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.EmailBackup.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.FileSystemMonitor;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Event;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Installation;
using Sytetor.Backup.Desktop.Interoperability.Domains.Installation.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Installation.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.Installation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Integration;
using Sytetor.Backup.Desktop.Interoperability.Domains.Integration.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Integration.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.Integration.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Logging;
using Sytetor.Backup.Desktop.Interoperability.Domains.Logging.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.RWDetection;
using Sytetor.Backup.Desktop.Interoperability.Domains.RWDetection.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.RWDetection.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.RWDetection.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.RWDetection.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Security;
using Sytetor.Backup.Desktop.Interoperability.Domains.Share;
using Sytetor.Backup.Desktop.Interoperability.Domains.Share.Contexts;
using Sytetor.Backup.Desktop.Interoperability.Domains.Share.Factories;
using Sytetor.Backup.Desktop.Interoperability.Domains.Share.Services;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Components.Download;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Services;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Utilities;
using Sytetor.Backup.Desktop.Interoperability.Domains.TaskScheduling;
using Sytetor.Backup.Desktop.Interoperability.Domains.TaskScheduling.Contexts;
using Sytetor.Backup.Desktop.Interoperability.Domains.TaskScheduling.Factories;
using Sytetor.Backup.Desktop.Interoperability.Domains.TaskScheduling.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.TaskScheduling.Services;
using Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement;
using Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.VSS;
using Sytetor.Backup.Desktop.Interoperability.EventDispatcher;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using Sytetor.Backup.Desktop.Interoperability.TypeMappings;
using Sytetor.Backup.Desktop.Logging;
using Sytetor.Backup.Desktop.Logging.Service;
using Sytetor.Backup.Desktop.RWDetection;
using Sytetor.Backup.Desktop.RWDetection.Components;
using Sytetor.Backup.Desktop.RWDetection.Context;
using Sytetor.Backup.Desktop.RWDetection.Factories;
using Sytetor.Backup.Desktop.RWDetection.Services;
using Sytetor.Backup.Desktop.Security.Encryption;
using Sytetor.Backup.Desktop.Share;
using Sytetor.Backup.Desktop.Share.Components;
using Sytetor.Backup.Desktop.Share.Contexts;
using Sytetor.Backup.Desktop.Share.Factories;
using Sytetor.Backup.Desktop.Share.Services;
using Sytetor.Backup.Desktop.Synchronization;
using Sytetor.Backup.Desktop.Synchronization.Components.Download;
using Sytetor.Backup.Desktop.Synchronization.Components.Upload;
using Sytetor.Backup.Desktop.Synchronization.Configurations;
using Sytetor.Backup.Desktop.Synchronization.Contexts;
using Sytetor.Backup.Desktop.Synchronization.Factories;
using Sytetor.Backup.Desktop.Synchronization.Services;
using Sytetor.Backup.Desktop.TaskScheduling;
using Sytetor.Backup.Desktop.TaskScheduling.Components;
using Sytetor.Backup.Desktop.TaskScheduling.Contexts;
using Sytetor.Backup.Desktop.TaskScheduling.Factories;
using Sytetor.Backup.Desktop.TaskScheduling.Jobs;
using Sytetor.Backup.Desktop.TaskScheduling.Services;
using Sytetor.Backup.Desktop.VersionManager;
using Sytetor.Backup.Desktop.VersionManager.Components.BinaryDiff;
using Sytetor.Backup.Desktop.VersionManager.Components.VersionManagement;
using Sytetor.Backup.Desktop.VersionManager.Contexts;
using Sytetor.Backup.Desktop.VersionManager.Factories;
using Sytetor.Backup.Desktop.VersionManager.Services;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Interaction.TopicKeyStore;
using ConfigurationManager = Sytetor.Backup.Desktop.ApplicationManager.Component.ConfigurationManager;
using ConfigurationProvider = Sytetor.Backup.Desktop.Configuration.Component.ConfigurationProvider.ConfigurationProvider;
using IConfigurationProvider = Sytetor.Backup.Desktop.Configuration.Component.ConfigurationProvider.IConfigurationProvider;
using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;
using Folder = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.Folder;
using Path = System.IO.Path;

namespace Sytetor.Backup.Desktop.APIService
{
    public class Startup
    {
        /// <summary>
        /// The host passes its IConfiguration in when it creates Startup; the constructor only
        /// stores it in the get-only Configuration property.
        /// </summary>
        public Startup(IConfiguration configuration)
        {
            Configuration = configuration;
        }

        public IConfiguration Configuration { get; }

        // This method gets called by the runtime. Use this method to configure the HTTP request pipeline.
        public static void Configure(IApplicationBuilder app, IWebHostEnvironment env)
        {
            // The developer exception page, which writes exception details into the response, is
            // added only when the hosting environment is Development; in any other environment it
            // stays out of the pipeline.
            if (env.IsDevelopment())
            {
                app.UseDeveloperExceptionPage();
            }

            // With no policy name, UseCors applies the default policy registered in
            // ConfigureServices; it is added ahead of routing, authorization and the endpoints, so
            // CORS handling happens before any controller runs.
            app.UseCors();

            // UseRouting picks the endpoint for a request; it sits before UseAuthorization so
            // authorization can read the chosen endpoint's metadata, and before UseEndpoints,
            // which then runs that endpoint.
            app.UseRouting();
            app.UseAuthorization();
            // Initialises the USNBackup utility once, while the pipeline is being built and before
            // the host starts accepting requests. Path.Join places the log file name under the
            // workspace path with a separator, and unlike Path.Combine it never discards the first
            // part. This call comes before InitAllJournals, which calls into the same Utility
            // class.
            USNBackup.Utility.InitLibrary(Path.Join(IRuntimeInfo.WorkspacePathS, "usn_bg_nar_log_file.txt"));
            // Configure runs only after the Autofac container has been built, so the build
            // callback in ConfigureContainer has already set StaticContext.AutofacServiceProvider,
            // which InitAllJournals needs to resolve IRuntimeService.
            InitAllJournals();
            
            app.UseEndpoints(endpoints =>
            {
                // Maps the attribute-routed controllers that AddControllers discovered; no
                // conventional route is added, so an action is reachable only through its route
                // attributes.
                endpoints.MapControllers();
            });
        }

        // This method gets called by the runtime. Use this method to add services to the container.
        // For more information on how to configure your application, visit https://go.microsoft.com/fwlink/?LinkID=398940
        public void ConfigureServices(IServiceCollection services)
        {
            // Registers the unnamed default CORS policy that UseCors in Configure applies: every
            // origin, every HTTP method and every request header is allowed.
            services.AddCors(co => co.AddDefaultPolicy(builder => builder.AllowAnyOrigin()
                .AllowAnyMethod().AllowAnyHeader()));
            // AddControllers registers MVC services for controllers only, without views or Razor
            // Pages; the options below change how empty bodies and non-nullable strings are
            // validated.
            services.AddControllers(options =>
            {
                // When a request body is empty, a body-bound parameter is given null or its
                // default instead of a model-state error, so actions still run for calls that send
                // no body.
                options.AllowEmptyInputInBodyModelBinding = true;
                // The models' strings are optional as the code was written; nullable annotations would require each.
                options.SuppressImplicitRequiredAttributeForNonNullableReferenceTypes = true;
            }).AddJsonOptions(options =>
            {
            });
        }

        /// <summary>
        /// Autofac's host integration calls this after ConfigureServices with the ContainerBuilder
        /// that becomes the application's service provider; services added to the
        /// IServiceCollection end up in the same container. All module registrations go through
        /// RegisterModules, and the build callback then makes the first resolves.
        /// </summary>
        public static void ConfigureContainer(ContainerBuilder builder)
        {
            RegisterModules(builder);

            // The callback runs once, right after the container is built and before Configure is
            // called. Its steps keep a fixed order: StaticContext is set first so static access to
            // the container works from then on, then the topics are requested, then logging
            // starts, then the application manager.
            builder.RegisterBuildCallback(scope =>
            {
                // The root lifetime scope is stored for code that cannot take constructor
                // parameters; InitAllJournals resolves IRuntimeService through this property, so
                // it has to be set before Configure runs.
                StaticContext.AutofacServiceProvider = scope;

                // Topics are requested on the singleton TPLEventBus, which is the same object
                // registered as IPublisher; this happens before any module below is initialised or
                // started.
                CreateTopics(scope.Resolve<IEventBus>());

                // Wait blocks the container build until the logging module has started. A failure
                // surfaces as an AggregateException thrown out of the build, which stops the host
                // from starting. Logging starts ahead of the application manager, so it is already
                // running when initialisation begins.
                scope.Resolve<ILoggingModule>().StartAsync("App Startup").Wait();
                
                // Basic bootstrapping
                var appManager = scope.Resolve<IApplicationManagerModule>();
                // InitializeAsync is waited on before StartAsync is called, so starting never
                // overlaps initialisation; both receive the same caller label that the logging
                // module received.
                appManager.InitializeAsync("App Startup").Wait();
                appManager.StartAsync("App Startup").Wait();
            });
        }

        /// <summary>
        /// Each call adds one module's registrations to the same builder. Order matters only when a
        /// service type is registered more than once: Autofac then uses the last registration as
        /// the default and returns all of them when an IEnumerable of that service is requested.
        /// </summary>
        public static void RegisterModules(ContainerBuilder builder)
        {
            RegisterLoggingModule(builder);
            RegisterArchive(builder);
            RegisterTaskScheduling(builder);
            RegisterShare(builder);
            RegisterApplicationManagerModule(builder);
            RegisterCommunicationModule(builder);
            RegisterConfigurationModule(builder);
            RegisterDataAccessModule(builder);
            RegisterDatabaseBackupModule(builder);
            RegisterEmailBackupModule(builder);
            RegisterFileSystemModule(builder);
            RegisterInstallationModule(builder);
            RegisterInteroperabilityModule(builder);
            RegisterRWDetectionModule(builder);
            RegisterSecurityModule(builder);
            RegisterFolderBackup(builder);
            RegisterSynchronizationModule(builder);
            RegisterVersionManagement(builder);
            RegisterIntegrationModule(builder);
            RegisterAutomazitationActivityComponents(builder);
        }

        /// <summary>
        /// Creates one event-bus topic per call. Each topic pairs an event type with a string key
        /// taken from the ToString of an enum member or of the event class's static TopicKey.
        /// Renaming an enum member therefore changes the key string that the topic is created
        /// under.
        /// </summary>
        public static void CreateTopics(IEventBus eventBus)
        {
            // VersionReadyEvent is used for two topics, this one and ArchiveItemUpload further
            // down, so the payload type alone does not select a topic; the key string does.
            eventBus.CreateTopicAsync<VersionReadyEvent>(SynchronizationTopic.VersionReady.ToString());
            eventBus.CreateTopicAsync<SynchronizationEvent>(SynchronizationTopic.SynchronizationResult.ToString());
            eventBus.CreateTopicAsync<FileSystemChangeEvent>(FileSystemTopic.FileSystemChange.ToString());
            eventBus.CreateTopicAsync<DownloadEvent>(VersionManagementTopic.DownloadResult.ToString());
            // From here on most keys come from each event class's own TopicKey member, turned into
            // a string the same way as the enum keys above.
            eventBus.CreateTopicAsync<ApplicationStatusChangedEvent>(ApplicationStatusChangedEvent.TopicKey.ToString());
            eventBus.CreateTopicAsync<AuthenticationStatusChangedEvent>(AuthenticationStatusChangedEvent.TopicKey.ToString());
            eventBus.CreateTopicAsync<LicenseStatusChangedEvent>(LicenseStatusChangedEvent.TopicKey.ToString());
            eventBus.CreateTopicAsync<InstallationStatusChangedEvent>(InstallationStatusChangedEvent.TopicKey
                .ToString());
            eventBus.CreateTopicAsync<CloudServiceStatusChangedEvent>(CloudServiceStatusChangedEvent.TopicKey
                .ToString());
            eventBus.CreateTopicAsync<CloudServiceQuotaStatusChangedEvent>(CloudServiceQuotaStatusChangedEvent
                .TopicKey.ToString());
            eventBus.CreateTopicAsync<LocalResourcesStatusChangedEvent>(LocalResourcesStatusChangedEvent.TopicKey
                .ToString());
            eventBus.CreateTopicAsync<GlobalConfigurationChangedEvent>(GlobalConfigurationChangedEvent.TopicKey
                .ToString());
            eventBus.CreateTopicAsync<GlobalPolicyConfigurationChangedEvent>(
                GlobalPolicyConfigurationChangedEvent.TopicKey.ToString());
            eventBus.CreateTopicAsync<SystemSettingsConfigurationChangedEvent>(
                SystemSettingsConfigurationChangedEvent.TopicKey.ToString());
            eventBus.CreateTopicAsync<AccountPolicyConfigurationChangedEvent>(
                AccountPolicyConfigurationChangedEvent.TopicKey.ToString());
            eventBus.CreateTopicAsync<FeatureListConfigurationChangedEvent>(FeatureListConfigurationChangedEvent
                .TopicKey.ToString());
            eventBus.CreateTopicAsync<PolicyFoldersConfigurationChangedEvent>(
                PolicyFoldersConfigurationChangedEvent.TopicKey.ToString());
            eventBus.CreateTopicAsync<ClientPolicyConfigurationChangedEvent>(
                ClientPolicyConfigurationChangedEvent.TopicKey.ToString());
            eventBus.CreateTopicAsync<CommunicationServiceConfigurationChangedEvent>(
                CommunicationServiceConfigurationChangedEvent.TopicKey.ToString());
            eventBus.CreateTopicAsync<FileSystemMonitoringConfigurationChangedEvent>(
                FileSystemMonitoringConfigurationChangedEvent.TopicKey.ToString());
            eventBus.CreateTopicAsync<TaskSchedulingConfigurationChangedEvent>(
                TaskSchedulingConfigurationChangedEvent.TopicKey.ToString());
            eventBus.CreateTopicAsync<ServiceLicenseChangedEvent>(
                ServiceLicenseChangedEvent.TopicKey.ToString());
            eventBus.CreateTopicAsync<TokenConfigurationChangedEvent>(
                TokenConfigurationChangedEvent.TopicKey.ToString());
            // The two RW detection topics carry different event types, RWFeedEvent and
            // RWDetectedEvent, and both are keyed by RWDetectionTopic members.
            eventBus.CreateTopicAsync<RWFeedEvent>(RWDetectionTopic.RWFeed.ToString());
            eventBus.CreateTopicAsync<RWDetectedEvent>(RWDetectionTopic.RWDetected.ToString());
            eventBus.CreateTopicAsync<ApplicationExceptionEvent>(ApplicationTopic.ExceptionOccurred.ToString());
            eventBus.CreateTopicAsync<TaskSchedulingEvent>(TaskSchedulingTopic.TaskExecutionRequested.ToString());
            // This is a second topic with VersionReadyEvent as its payload, keyed by
            // ArchiveTopic.ArchiveItemUpload rather than SynchronizationTopic.VersionReady.
            eventBus.CreateTopicAsync<VersionReadyEvent>(ArchiveTopic.ArchiveItemUpload.ToString());
            // Management task requests and their results travel on separate topics with separate
            // event types, both keyed by ApplicationTopic members.
            eventBus.CreateTopicAsync<ManagementTaskRequestEvent>(ApplicationTopic.ManagementTaskRequested.ToString());
            eventBus.CreateTopicAsync<ManagementTaskResultEvent>(ApplicationTopic.ManagementTaskCompleted.ToString());
            eventBus.CreateTopicAsync<SynchronizationRequestedEvent>(FolderBackupTopic.SynchronizationRequested.ToString());
        }

        /// <summary>
        /// Registers the folder backup components. Each RegisterType is its own registration, so a
        /// class listed twice under different services, as FileManager and FolderManagerV2 are,
        /// gets one shared instance per registration rather than one instance for both.
        /// </summary>
        public static void RegisterFolderBackup(ContainerBuilder builder)
        {
            // The filters, monitor, factories, context and services that follow are each one
            // shared instance for the container's lifetime, resolved through their interfaces.
            builder.RegisterType<EmptyFolderFilter>()
                .As<IFolderFilter>()
                .SingleInstance();

            builder.RegisterType<EmptyFileFilter>()
                .As<IFileFilter>()
                .SingleInstance();

            builder.RegisterType<FolderMonitor>()
                .As<IFolderMonitor>()
                .SingleInstance();

            builder.RegisterType<FolderBackupEventFactory>()
                .As<IFolderBackupEventFactory>()
                .SingleInstance();

            builder.RegisterType<FolderBackupMessageFactory>()
                .As<IFolderBackupMessageFactory>()
                .SingleInstance();

            builder.RegisterType<FolderBackupObjectFactory>()
                .As<IFolderBackupObjectFactory>()
                .SingleInstance();

            builder.RegisterType<FolderBackupContext>()
                .As<IFolderBackupContext>()
                .SingleInstance();

            builder.RegisterType<FileManager>()
                .As<IFileManager>()
                .SingleInstance();

            builder.RegisterType<FileService>()
                .As<IFileService>()
                .SingleInstance();

            builder.RegisterType<FolderBackupModule>()
                .As<IFolderBackupModule>()
                .SingleInstance();

            builder.RegisterType<RestoreManager>()
                .As<IRestoreManager>()
                .SingleInstance();

            builder.RegisterType<ReinstallService>()
                .As<IReinstallService>()
                .SingleInstance();

            // RegisterInstance stores this FolderConfiguration, created here with its default
            // property values, and hands the same object to every consumer of
            // IFolderConfiguration; a change made by one consumer is seen by all. The trailing
            // SingleInstance only restates what RegisterInstance already implies.
            builder.RegisterInstance(new FolderConfiguration())
                .As<IFolderConfiguration>()
                .SingleInstance();

            // FileEventBlockingConfiguration follows the same pattern: one object is created at
            // registration time and shared by every consumer.
            builder.RegisterInstance(new FileEventBlockingConfiguration())
                .As<IFileEventBlockingConfiguration>()
                .SingleInstance();

            builder.RegisterType<FolderManagerV2>()
                .As<IFolderManagerV2>()
                .SingleInstance();

            // Consumers asking for IFolderBackupService receive FolderBackupServiceV2; no other
            // implementation of that interface is registered in this file.
            builder.RegisterType<FolderBackupServiceV2>()
                .As<IFolderBackupService>()
                .SingleInstance();

            // The two synchronization strategies are registered under separate interfaces, so a
            // consumer chooses one by the interface it asks for.
            builder.RegisterType<FolderRepairSynchronizationStrategy>()
                .As<IFolderRepairSynchronizationStrategy>()
                .SingleInstance();

            builder.RegisterType<DifferentialSynchronizationStrategy>()
                .As<IDifferentialSynchronizationStrategy>()
                .SingleInstance();

            // These task handlers are registered only under their concrete types, so they must be
            // resolved by class; a request for an interface they implement will not find them.
            builder.RegisterType<RegularSynchronizationDiagnosticTaskHandler>()
                .AsSelf()
                .SingleInstance();

            builder.RegisterType<FullSyncResetTaskHandler>()
                .AsSelf()
                .SingleInstance();

            builder.RegisterType<MaintenanceSyncTaskHandler>()
                .AsSelf()
                .SingleInstance();

            // FileManager is registered a second time, here as IExceptionProcessor of File, the
            // DataAccess model type aliased at the top. Because this registration is separate from
            // the IFileManager one, Autofac creates a second FileManager for it, and fields set on
            // one object are not visible through the other.
            builder.RegisterType<FileManager>()
                .As<IExceptionProcessor<File>>()
                .SingleInstance();

            // Same pattern: the FolderManagerV2 resolved as IExceptionProcessor of the aliased
            // DataAccess Folder is a different instance from the one resolved as IFolderManagerV2.
            builder.RegisterType<FolderManagerV2>()
                .As<IExceptionProcessor<Folder>>()
                .SingleInstance();
        }

        /// <summary>
        /// Registers the encryption chain, Aes, KeyManager, Aes256Encryption and EncryptionManager,
        /// each as one shared instance.
        /// </summary>
        public static void RegisterSecurityModule(ContainerBuilder builder)
        {
            // Every component that takes Aes receives this one AesManaged object for the
            // container's lifetime, so its Key, IV and mode properties are state shared by all of
            // its users.
            builder.RegisterType<AesManaged>()
                .As<Aes>()
                .SingleInstance();

            builder.RegisterType<KeyManager>()
                .As<IKeyManager>()
                .SingleInstance();

            // Aes256Encryption is the only IEncryptionAlgorithm registered here, so it is what any
            // constructor asking for that interface receives.
            builder.RegisterType<Aes256Encryption>()
                .As<IEncryptionAlgorithm>()
                .SingleInstance();

            builder.RegisterType<EncryptionManager>()
                .As<IEncryptionManager>()
                .SingleInstance();
        }

        /// <summary>
        /// Registers version management: binary diffing, the version managers, the stream factory,
        /// the context, factories, service and module, plus an IVSSHelper chosen by platform.
        /// </summary>
        public static void RegisterVersionManagement(ContainerBuilder builder)
        {
            builder.RegisterType<OctoDiffWrapper>()
                .As<IBinaryDiff>()
                .SingleInstance();

            builder.RegisterType<OctoVersionManager>()
                .As<IVersionManager>()
                .SingleInstance();

            // A single registration exposes both the class and its interface, so resolving
            // UsnSqlVersionManager or IUsnSqlVersionManager yields the same object.
            // TalvoVelupVersionManager below works the same way.
            builder.RegisterType<UsnSqlVersionManager>()
                .AsSelf()
                .As<IUsnSqlVersionManager>()
                .SingleInstance();

            builder.RegisterType<TalvoVelupVersionManager>()
                .AsSelf()
                .As<ITalvoVelupVersionManager>()
                .SingleInstance();

            builder.RegisterType<VersionManagementContext>()
                .As<IVersionManagementContext>()
                .SingleInstance();

            builder.RegisterType<StreamFactory>()
                .As<IStreamFactory>()
                .SingleInstance();

            builder.RegisterType<VersionManagementEventFactory>()
                .As<IVersionManagementEventFactory>()
                .SingleInstance();

            builder.RegisterType<VersionManagementMessageFactory>()
                .As<IVersionManagementMessageFactory>()
                .SingleInstance();

            builder.RegisterType<VersionManagementObjectFactory>()
                .As<IVersionManagementObjectFactory>()
                .SingleInstance();

            builder.RegisterType<VersionManagementService>()
                .As<IVersionManagementService>()
                .SingleInstance();

            builder.RegisterType<VersionManagementModule>()
                .As<IVersionManagementModule>()
                .SingleInstance();

            // There is no As call, so this OctoDiffConfig, created with default values, can be
            // resolved only as OctoDiffConfig itself.
            builder.RegisterInstance(new OctoDiffConfig())
                .SingleInstance();

            // The IVSSHelper implementation is chosen once, while the container is being
            // configured, from the operating system the process runs on: VSSHelper on Windows and
            // DummyVssHelper everywhere else. Consumers of IVSSHelper therefore get a
            // platform-appropriate type without checking the platform themselves.
            if (OperatingSystem.IsWindows())
            {
                builder.RegisterType<VSSHelper>()
                    .As<IVSSHelper>()
                    .SingleInstance();
            }
            else
            {
                builder.RegisterType<DummyVssHelper>()
                .As<IVSSHelper>()
                .SingleInstance();
            }
        }

        /// <summary>
        /// Registers upload and download components, the synchronization contexts and factories,
        /// the two file services, the module and a shared configuration object.
        /// </summary>
        public static void RegisterSynchronizationModule(ContainerBuilder builder)
        {
            // FileDownloader is exposed as itself and as IFileDownloader in one registration, so
            // both lookups return the same shared instance.
            builder.RegisterType<FileDownloader>()
                .AsSelf()
                .As<IFileDownloader>()
                .SingleInstance();

            builder.RegisterType<FileDownloaderFactory>()
                .As<IFileDownloaderFactory>()
                .SingleInstance();

            // The four uploader types are registered only under their own classes with
            // InstancePerDependency: every resolve creates a new uploader, so two resolves never
            // share an uploader object.
            builder.RegisterType<SinglePartUploader>()
                .InstancePerDependency();

            builder.RegisterType<MultiPartUploader>()
                .InstancePerDependency();

            builder.RegisterType<UsnMultiPartUploader>()
                .InstancePerDependency();

            builder.RegisterType<SinglePartUploaderSimple>()
                .InstancePerDependency();

            // FileUploaderFactory is a single shared instance, while the uploaders listed above
            // are created afresh on each resolve.
            builder.RegisterType<FileUploaderFactory>()
                .As<IFileUploaderFactory>()
                .SingleInstance();

            // The namespace path is written out so that this registration names the class in
            // Synchronization.Contexts.
            builder.RegisterType<Synchronization.Contexts.SynchronizationContext>()
                .As<ISynchronizationContext>()
                .SingleInstance();

            builder.RegisterType<SynchronizationObjectFactory>()
                .As<ISynchronizationObjectFactory>()
                .SingleInstance();

            builder.RegisterType<SynchronizationMessageFactory>()
                .As<ISynchronizationMessageFactory>()
                .SingleInstance();

            builder.RegisterType<SynchronizationEventFactory>()
                .As<ISynchronizationEventFactory>()
                .SingleInstance();

            builder.RegisterType<SynchronizationServiceMessageFactory>()
                .As<ISynchronizationServiceMessageFactory>()
                .SingleInstance();

            builder.RegisterType<SynchronizationServiceContext>()
                .As<ISynchronizationServiceContext>()
                .SingleInstance();

            builder.RegisterType<FileUploadService>()
                .As<IFileUploadService>()
                .SingleInstance();

            builder.RegisterType<FileDownloadService>()
                .As<IFileDownloadService>()
                .SingleInstance();

            builder.RegisterType<SynchronizationModule>()
                .As<ISynchronizationModule>()
                .SingleInstance();

            // One SynchronizationConfiguration object, created with default values at registration
            // time, is shared by every consumer of ISynchronizationConfiguration.
            builder.RegisterInstance(new SynchronizationConfiguration())
                .As<ISynchronizationConfiguration>()
                .SingleInstance();
        }

        /// <summary>
        /// Registers the archive module with its context, factories, service and manager, each as a
        /// single instance. The namespace prefixes make the registrations name the IArchiveModule
        /// from Interoperability.Domains.Archive and the IArchiveManager from Archive.Components.
        /// </summary>
        public static void RegisterArchive(ContainerBuilder builder)
        {
            builder.RegisterType<ArchiveModule>()
                .As<Interoperability.Domains.Archive.IArchiveModule>()
                .SingleInstance();

            builder.RegisterType<ArchiveContext>()
                .As<IArchiveContext>()
                .SingleInstance();

            builder.RegisterType<ArchiveEventFactory>()
                .As<IArchiveEventFactory>()
                .SingleInstance();

            builder.RegisterType<ArchiveMessageFactory>()
                .As<IArchiveMessageFactory>()
                .SingleInstance();

            builder.RegisterType<ArchiveObjectFactory>()
                .As<IArchiveObjectFactory>()
                .SingleInstance();

            builder.RegisterType<ArchiveService>()
                .As<IArchiveService>()
                .SingleInstance();

            builder.RegisterType<ArchiveManager>()
                .As<Archive.Components.IArchiveManager>()
                .SingleInstance();
        }

        /// <summary>
        /// Registers task scheduling: the module, context, factories and service, the Quartz-backed
        /// ITaskScheduling, a job factory and EventJob.
        /// </summary>
        public static void RegisterTaskScheduling(ContainerBuilder builder)
        {
            builder.RegisterType<TaskSchedulingModule>()
                .As<ITaskSchedulingModule>()
                .SingleInstance();

            builder.RegisterType<TaskSchedulingContext>()
                .As<ITaskSchedulingContext>()
                .SingleInstance();

            builder.RegisterType<TaskSchedulingEventFactory>()
                .As<ITaskSchedulingEventFactory>()
                .SingleInstance();

            builder.RegisterType<TaskSchedulingObjectFactory>()
                .As<ITaskSchedulingObjectFactory>()
                .SingleInstance();

            builder.RegisterType<TaskSchedulingMessageFactory>()
                .As<ITaskSchedulingMessageFactory>()
                .SingleInstance();

            builder.RegisterType<TaskSchedulingService>()
                .As<ITaskSchedulingService>()
                .SingleInstance();

            builder.RegisterType<QuartzTaskScheduling>()
                .As<ITaskScheduling>()
                .SingleInstance();

            // IJobFactory is the Quartz.Spi interface a scheduler calls to create the job object
            // for each firing; this registration makes TaskSchedulingJobFactory the instance
            // handed to anything that takes IJobFactory.
            builder.RegisterType<TaskSchedulingJobFactory>()
                .As<IJobFactory>()
                .SingleInstance();

            // EventJob is one shared instance available under its own class only, so every resolve
            // of EventJob returns that same object and any fields it holds persist between uses.
            builder.RegisterType<EventJob>()
                .AsSelf()
                .SingleInstance();
        }

        /// <summary>
        /// Registers the share module with its context, factories and service, together with the
        /// address book and share managers, all as single instances.
        /// </summary>
        public static void RegisterShare(ContainerBuilder builder)
        {
            builder.RegisterType<ShareModule>()
                .As<IShareModule>()
                .SingleInstance();

            builder.RegisterType<ShareContext>()
                .As<IShareContext>()
                .SingleInstance();

            builder.RegisterType<ShareEventFactory>()
                .As<IShareEventFactory>()
                .SingleInstance();

            builder.RegisterType<ShareObjectFactory>()
                .As<IShareObjectFactory>()
                .SingleInstance();

            builder.RegisterType<ShareMessageFactory>()
                .As<IShareMessageFactory>()
                .SingleInstance();

            builder.RegisterType<ShareService>()
                .As<IShareService>()
                .SingleInstance();

            builder.RegisterType<AddressBookManager>()
                .As<IAddressBookManager>()
                .SingleInstance();

            builder.RegisterType<ShareManager>()
                .As<IShareManager>()
                .SingleInstance();
        }

        /// <summary>
        /// Registers the application manager module with its services and components;
        /// ConfigureContainer's build callback resolves IApplicationManagerModule from these
        /// registrations and then initialises and starts it.
        /// </summary>
        public static void RegisterApplicationManagerModule(ContainerBuilder builder)
        {
            builder.RegisterType<ApplicationManagerModule>()
                .As<IApplicationManagerModule>()
                .SingleInstance();

            // A single ApplicationManagerContext instance answers both IApplicationManagerContext
            // and IContext, because both services belong to the same registration.
            builder.RegisterType<ApplicationManagerContext>()
                .As<IApplicationManagerContext>()
                .As<IContext>()
                .SingleInstance();

            builder.RegisterType<ApplicationManagerObjectFactory>()
                .As<IApplicationManagerObjectFactory>()
                .SingleInstance();

            builder.RegisterType<ApplicationManagerMessageFactory>()
                .As<IApplicationManagerMessageFactory>()
                .SingleInstance();

            builder.RegisterType<ApplicationManagerEventFactory>()
                .As<IApplicationManagerEventFactory>()
                .SingleInstance();

            builder.RegisterType<InitializationService>()
                .As<IInitializationService>()
                .SingleInstance();

            builder.RegisterType<RuntimeService>()
                .As<IRuntimeService>()
                .SingleInstance();

            builder.RegisterType<ManagementService>()
                .As<IManagementService>()
                .SingleInstance();

            builder.RegisterType<ShellService>()
                .As<IShellService>()
                .SingleInstance();

            // ConfigurationManager here is the ApplicationManager.Component class named by the
            // using alias at the top, exposed as that namespace's IConfigurationManager.
            builder.RegisterType<ConfigurationManager>()
                .As<ApplicationManager.Component.IConfigurationManager>()
                .SingleInstance();

            builder.RegisterType<EventOrchestrator>()
                .As<IEventOrchestrator>()
                .SingleInstance();

            builder.RegisterType<ModuleManager>()
                .As<IModuleManager>()
                .SingleInstance();

            builder.RegisterType<StatusManager>()
                .As<IStatusManager>()
                .SingleInstance();

            // The three management task handlers are each resolvable only by their concrete type
            // and are shared as one instance apiece.
            builder.RegisterType<ApplicationManagementTaskHandler>()
                .AsSelf()
                .SingleInstance();

            builder.RegisterType<LocalWorkspacePullTaskHandler>()
                .AsSelf()
                .SingleInstance();

            builder.RegisterType<PerformanceProfilingTaskHandler>()
                .AsSelf()
                .SingleInstance();
        }

        /// <summary>
        /// Registers the communication module, the token manager and one typed API client per
        /// remote area, all as single instances. It also adds the per-dependency ApiClient and one
        /// shared ApiRequestOptions object.
        /// </summary>
        public static void RegisterCommunicationModule(ContainerBuilder builder)
        {
            builder.RegisterType<CommunicationModule>()
                .As<ICommunicationModule>()
                .SingleInstance();

            builder.RegisterType<CommunicationContext>()
                .As<ICommunicationContext>()
                .SingleInstance();

            builder.RegisterType<CommunicationObjectFactory>()
                .As<ICommunicationObjectFactory>()
                .SingleInstance();

            builder.RegisterType<CommunicationMessageFactory>()
                .As<ICommunicationMessageFactory>()
                .SingleInstance();

            builder.RegisterType<CommunicationEventFactory>()
                .As<ICommunicationEventFactory>()
                .SingleInstance();

            builder.RegisterType<CommunicationService>()
                .As<ICommunicationService>()
                .SingleInstance();

            builder.RegisterType<Communication.Component.TokenManager.TokenManager>()
                .As<Communication.Component.TokenManager.ITokenManager>()
                .SingleInstance();

            // Each typed API client below is a single shared instance resolved through its own
            // interface.
            builder.RegisterType<ArchiveApiClient>()
                .As<IArchiveApiClient>()
                .SingleInstance();

            builder.RegisterType<AuthenticationApiClient>()
                .As<IAuthenticationApiClient>()
                .SingleInstance();

            builder.RegisterType<FileApiClient>()
                .As<IFileApiClient>()
                .SingleInstance();

            builder.RegisterType<FolderApiClient>()
                .As<IFolderApiClient>()
                .SingleInstance();

            builder.RegisterType<HeartBeatApiClient>()
                .As<IHeartBeatApiClient>()
                .SingleInstance();

            builder.RegisterType<InstallationApiClient>()
                .As<IInstallationApiClient>()
                .SingleInstance();

            builder.RegisterType<PolicyApiClient>()
                .As<IPolicyApiClient>()
                .SingleInstance();

            builder.RegisterType<PstFileApiClient>()
                .As<IPstFileApiClient>()
                .SingleInstance();

            builder.RegisterType<RansomWareApiClient>()
                .As<IRansomWareApiClient>()
                .SingleInstance();

            builder.RegisterType<ShareApiClient>()
                .As<IShareApiClient>()
                .SingleInstance();

            builder.RegisterType<OrganizationApiClient>()
                .As<IOrganizationApiClient>()
                .SingleInstance();

            builder.RegisterType<DatabaseBackupFileApiClient>()
                .As<IDatabaseBackupFileApiClient>()
                .SingleInstance();

            builder.RegisterType<SystemSettingsApiClient>()
                .As<ISystemSettingsApiClient>()
                .SingleInstance();

            builder.RegisterType<FileVersionApiClient>()
                .As<IFileVersionApiClient>()
                .SingleInstance();

            builder.RegisterType<UsersApiClient>()
                .As<IUsersApiClient>()
                .SingleInstance();

            builder.RegisterType<StreamApiClient>()
                .As<IStreamApiClient>()
                .SingleInstance();

            builder.RegisterType<DatabaseBackupApiClient>()
                .As<IDatabaseBackupApiClient>()
                .SingleInstance();

            builder.RegisterType<LicenseApiClient>()
                .As<ILicenseApiClient>()
                .SingleInstance();

            builder.RegisterType<LogApiClient>()
                .As<ILogApiClient>()
                .SingleInstance();

            builder.RegisterType<DMSApiClient>()
                .As<IDMSApiClient>()
                .SingleInstance();

            builder.RegisterType<LogoLicenseApiClient>()
                .As<ILogoLicenseApiClient>()
                .SingleInstance();

            builder.RegisterType<GenericApiClient>()
                .As<IGenericApiClient>()
                .SingleInstance();

            builder.RegisterType<TaskBaseApiClient>()
                .As<ITaskBaseApiClient>()
                .SingleInstance();

            builder.RegisterType<ManagementTaskApiClient>()
                .As<IManagementTaskApiClient>()
                .SingleInstance();

            builder.RegisterType<HelpApiClient>()
                .As<IHelpApiClient>()
                .SingleInstance();

            builder.RegisterType<UsnStreamApiClient>()
                .As<IUsnStreamApiClient>()
                .SingleInstance();

            builder.RegisterType<UsnFileApiClient>()
                .As<IUsnFileApiClient>()
                .SingleInstance();

            builder.RegisterType<UsnVersionApiClient>()
                .As<IUsnVersionApiClient>()
                .SingleInstance();

            builder.RegisterType<FileExceptionLogApiClient>()
                .As<IFileExceptionLogApiClient>()
                .SingleInstance();

            builder.RegisterType<FileExceptionLogApiClientV2>()
                .As<IFileExceptionLogApiClientV2>()
                .SingleInstance();

            builder.RegisterType<UnfollowFolderApiClient>()
                .As<IUnfollowFolderApiClient>()
                .SingleInstance();

            // ApiClient is InstancePerDependency, so every component that takes IApiClient gets
            // its own new object rather than a shared one.
            builder.RegisterType<ApiClient>()
            .As<IApiClient>()
            .InstancePerDependency();

            // One ApiRequestOptions object, built here, is registered under its own type and
            // handed to every consumer, so a consumer that changes a property changes it for all
            // of them. It sets two retries with a three-second delay and a 90-second request
            // timeout, turns exception publishing on and turns chunked sending off; the code that
            // reads these values decides how they are applied.
            builder.RegisterInstance(new ApiRequestOptions
            {
                SendContentChunked = false,
                UseDataWrapper = true,
                AllowDataFromFailedResponses = false,
                ExceptionsHandledExternally = false,
                HasSecurityCriticalContent = false,
                NumberOfRetries = 2,
                RetryDelay = TimeSpan.FromSeconds(3),
                PublishExceptions = true,
                RequestTimeout = TimeSpan.FromSeconds(90),
            })
            .SingleInstance()
            .AsSelf();
        }

        /// <summary>
        /// Registers RW detection: the factories, service, module, detector and service context,
        /// each as a single instance.
        /// </summary>
        public static void RegisterRWDetectionModule(ContainerBuilder builder)
        {
            builder.RegisterType<RWDetectionEventFactory>()
                .As<IRWDetectionEventFactory>()
                .SingleInstance();

            builder.RegisterType<RWDetectionMessageFactrory>()
                .As<IRWDetectionMessageFactory>()
                .SingleInstance();

            builder.RegisterType<RWDetectionObjectFactory>()
                .As<IRWDetectionObjectFactory>()
                .SingleInstance();

            builder.RegisterType<RWDetectionService>()
                .As<IRWDetectionService>()
                .SingleInstance();

            builder.RegisterType<RWDetectionModule>()
                .As<IRWDetectionModule>()
                .SingleInstance();

            builder.RegisterType<RWDetector>()
                .As<IRWDetector>()
                .SingleInstance();

            builder.RegisterType<RWDetectionServiceContext>()
                .As<IRWDetectionServiceContext>()
                .SingleInstance();
        }

        /// <summary>
        /// Registers the configuration module with its context, factories and service, plus the
        /// configuration provider and its database-backed source.
        /// </summary>
        public static void RegisterConfigurationModule(ContainerBuilder builder)
        {
            builder.RegisterType<ConfigurationModule>()
                .As<IConfigurationModule>()
                .SingleInstance();

            builder.RegisterType<ConfigurationContext>()
                .As<IConfigurationContext>()
                .SingleInstance();

            builder.RegisterType<ConfigurationObjectFactory>()
                .As<IConfigurationObjectFactory>()
                .SingleInstance();

            builder.RegisterType<ConfigurationMessageFactory>()
                .As<IConfigurationMessageFactory>()
                .SingleInstance();

            builder.RegisterType<ConfigurationEventFactory>()
                .As<IConfigurationEventFactory>()
                .SingleInstance();

            builder.RegisterType<ConfigurationService>()
                .As<IConfigurationService>()
                .SingleInstance();

            // ConfigurationProvider and IConfigurationProvider here are the using aliases at the
            // top, which point at this program's own types. Microsoft.Extensions.Configuration,
            // which is also imported, has types with the same names, and the aliases decide which
            // ones are used.
            builder.RegisterType<ConfigurationProvider>()
                .As<IConfigurationProvider>()
                .SingleInstance();

            builder.RegisterType<DatabaseBackedConfigurationSource>()
                .As<IDatabaseBackedConfigurationSource>()
                .SingleInstance();
        }

        /// <summary>
        /// Registers data access: the module, context, factories and service, an SQLite utility,
        /// two generic repositories and two DbContext types. Repositories and contexts are
        /// InstancePerDependency, so each consumer gets its own repository and DbContext, while
        /// everything else is a shared singleton.
        /// </summary>
        public static void RegisterDataAccessModule(ContainerBuilder builder)
        {
            builder.RegisterType<DataAccessModule>()
                .As<IDataAccessModule>()
                .SingleInstance();

            builder.RegisterType<DataAccessContext>()
                .As<IDataAccessContext>()
                .SingleInstance();

            builder.RegisterType<DataAccessObjectFactory>()
                .As<IDataAccessObjectFactory>()
                .SingleInstance();

            builder.RegisterType<DataAccessMessageFactory>()
                .As<IDataAccessMessageFactory>()
                .SingleInstance();

            builder.RegisterType<DataAccessEventFactory>()
                .As<IDataAccessEventFactory>()
                .SingleInstance();

            builder.RegisterType<DataAccessService>()
                .As<IDataAccessService>()
                .SingleInstance();

            builder.RegisterType<SqliteDatabaseUtility>()
                .As<ISqliteDatabaseUtility>()
                .SingleInstance();

            #region Repositories

            // One DataManipulationOptions object is built here and passed to both generic
            // repository registrations below, so every repository of every entity type receives
            // this same instance as its defaults; a change made to it through one repository shows
            // up in all of them.
            var dataManipulationOptions = new DataManipulationOptions();
            dataManipulationOptions.KeepConnectionAlive = false;
            dataManipulationOptions.SaveChanges = true;
            dataManipulationOptions.TrackEntityState = false;
            dataManipulationOptions.UpdateReferencedEntities = true;
            dataManipulationOptions.UseNewContextInstance = false;
            dataManipulationOptions.DefaultPropertyIgnoranceEnabled = true;

            // This is an open generic registration: asking for IRepository with any two type
            // arguments builds DefaultDataEntityRepository2 closed over the same arguments.
            // WithParameter matches by name, so the constructor parameter must be called
            // defaultDataManipulationOptions. If it were renamed, Autofac would try to resolve it
            // from the container instead.
            builder.RegisterGeneric(typeof(DefaultDataEntityRepository2<,>))
                .As(typeof(IRepository<,>))
                .WithParameter("defaultDataManipulationOptions", dataManipulationOptions)
                .InstancePerDependency();

            // IDataEntityRepository uses the same options object and the same named parameter and
            // is built as AlteredDataEntityRepository, with a new repository created on each
            // resolve.
            builder.RegisterGeneric(typeof(AlteredDataEntityRepository<,>))
                .As(typeof(IDataEntityRepository<,>))
                .WithParameter("defaultDataManipulationOptions", dataManipulationOptions)
                .InstancePerDependency();

            #endregion

            #region DBContexts

            // The builder only enables lazy-loading proxies; no database provider is chosen here.
            // Its Options property is read once for each registration below, and that object is
            // passed to every DbContext those registrations create.
            var dbContextOptions = new DbContextOptionsBuilder<DefaultDbContext>().UseLazyLoadingProxies();

            // DefaultDbContext is InstancePerDependency and exposed both as itself and as
            // DbContext, so each consumer gets a fresh context that no other consumer shares. Its
            // constructor parameter named options receives the options built above.
            builder.RegisterType<DefaultDbContext>()
                .AsSelf()
                .As<DbContext>()
                .WithParameter("options", dbContextOptions.Options)
                .InstancePerDependency();

            // QuartzDbContext receives the same options object under the same parameter name, even
            // though those options were built for DefaultDbContext. It is also created anew for
            // each consumer and is resolvable only by its own type.
            builder.RegisterType<QuartzDbContext>()
                .AsSelf()
                .WithParameter("options", dbContextOptions.Options)
                .InstancePerDependency();

            #endregion
        }

        /// <summary>
        /// Registers database backup: the module, connector, task managers and runner, one manager
        /// class per database engine, the USN-related services, factories, context, and the restore
        /// and download helpers.
        /// </summary>
        public static void RegisterDatabaseBackupModule(ContainerBuilder builder)
        {
            builder.RegisterType<DatabaseBackupModule>()
                .As<IDatabaseBackupModule>()
                .SingleInstance();

            builder.RegisterType<DatabaseConnector>()
                .As<IDatabaseConnector>()
                .SingleInstance();

            builder.RegisterType<TaskManager>()
                .As<ITaskManager>()
                .SingleInstance();

            // There is no As call, so USNTaskManager is resolvable only as its own class.
            builder.RegisterType<USNTaskManager>()
            .SingleInstance();

            builder.RegisterType<TaskRunner>()
            .As<ITaskRunner>()
            .SingleInstance();

            // Calling As with the class itself works the same as AsSelf, so the engine managers
            // from here on are resolved by concrete type rather than through an interface.
            builder.RegisterType<MsSqlManager>()
                .As<MsSqlManager>()
                .SingleInstance();

            builder.RegisterType<MysqlManager>()
                .As<MysqlManager>()
                .SingleInstance();

            // Requests for FirebirdManager receive a FirebirdManagerExtended, so code typed
            // against FirebirdManager gets the subclass; FirebirdManagerExtended itself cannot be
            // resolved by its own name.
            builder.RegisterType<FirebirdManagerExtended>()
                .As<FirebirdManager>()
                .SingleInstance();

            builder.RegisterType<PostgresManager>()
                .As<PostgresManager>()
                .SingleInstance();

            builder.RegisterType<OracleManager>()
                .As<OracleManager>()
                .SingleInstance();

            builder.RegisterType<MongoManager>()
                .As<MongoManager>()
                .SingleInstance();

            // MsSqlUSNManager answers both its class and IMsSqlUsnManager from one registration,
            // so both lookups return one shared object.
            builder.RegisterType<MsSqlUSNManager>()
                .As<MsSqlUSNManager>()
                .As<IMsSqlUsnManager>()
                .SingleInstance();

            builder.RegisterType<DatabaseBackupEventFactory>()
                .As<IDatabaseBackupEventFactory>()
                .SingleInstance();

            builder.RegisterType<DatabaseBackupObjectFactory>()
                .As<IDatabaseBackupObjectFactory>()
                .SingleInstance();

            builder.RegisterType<DatabaseBackupMessageFactory>()
                .As<IDatabaseBackupMessageFactory>()
                .SingleInstance();

            builder.RegisterType<DatabaseBackupContext>()
                .As<IDatabaseBackupContext>()
                .SingleInstance();

            builder.RegisterType<DatabaseBackupService>()
                .As<IDatabaseBackupService>()
                .SingleInstance();

            builder.RegisterType<UsnDatabaseBackupService>()
                .As<IUsnDatabaseBackupService>()
                .SingleInstance();

            builder.RegisterType<ModuleDataManager>()
                .As<IDatabaseModuleDataManager>()
                .SingleInstance();

            // TaskRunner is registered again, this time as IExceptionProcessor of
            // DatabaseBackupItem. Because this is a separate registration, it yields a different
            // TaskRunner instance from the one behind ITaskRunner.
            builder.RegisterType<TaskRunner>()
                .As<IExceptionProcessor<DatabaseBackupItem>>()
                .SingleInstance();

            builder.RegisterType<UsnRestoreManager>()
             .As<IUsnRestoreManager>()
             .SingleInstance();

            // UsnBackupDownloader is InstancePerDependency, so each resolve produces a new
            // downloader.
            builder.RegisterType<UsnBackupDownloader>()
             .As<IUsnBackupDownloader>()
             .InstancePerDependency();
        }

        /// <summary>
        /// Registers the email backup module, service, context, factories and session manager, each
        /// as one shared instance.
        /// </summary>
        public static void RegisterEmailBackupModule(ContainerBuilder builder)
        {
            builder.RegisterType<EmailBackupModule>()
                .As<IEmailBackupModule>()
                .SingleInstance();

            builder.RegisterType<EmailBackupService>()
                .As<IEmailBackupService>()
                .SingleInstance();

            builder.RegisterType<EmailBackupContext>()
                .As<IEmailBackupContext>()
                .SingleInstance();

            builder.RegisterType<EmailBackupObjectFactory>()
                .As<IEmailBackupObjectFactory>()
                .SingleInstance();

            builder.RegisterType<EmailBackupMessageFactory>()
                .As<IEmailBackupMessageFactory>()
                .SingleInstance();

            builder.RegisterType<EmailBackupEventFactory>()
                .As<IEmailBackupEventFactory>()
                .SingleInstance();

            builder.RegisterType<EmailBackup.Component.EmailBackupSessionManager>()
                .As<EmailBackup.Component.IEmailBackupSessionManager>()
                .SingleInstance();
        }

        /// <summary>
        /// Registers the file system components: the module, context and factories; the discovery,
        /// search, cloud and exception history services; the search providers and discoverers; the
        /// disk manager; entry filtering and management; and an index fixer.
        /// </summary>
        public static void RegisterFileSystemModule(ContainerBuilder builder)
        {
            builder.RegisterType<FileSystemModule>()
                .As<IFileSystemModule>()
                .SingleInstance();

            builder.RegisterType<FileSystemContext>()
                .As<IFileSystemContext>()
                .SingleInstance();

            builder.RegisterType<FileSystemObjectFactory>()
                .As<IFileSystemObjectFactory>()
                .SingleInstance();

            builder.RegisterType<FileSystemMessageFactory>()
                .As<IFileSystemMessageFactory>()
                .SingleInstance();

            builder.RegisterType<FileSystemEventFactory>()
                .As<IFileSystemEventFactory>()
                .SingleInstance();

            builder.RegisterType<FileSystemDiscoveryService>()
                .As<IFileSystemDiscoveryService>()
                .SingleInstance();

            builder.RegisterType<FileSystemSearchService>()
                .As<IFileSystemSearchService>()
                .SingleInstance();

            builder.RegisterType<FileSystemCloudService>()
                .As<IFileSystemCloudService>()
                .SingleInstance();

            builder.RegisterType<FileExceptionHistoryService>()
                .As<IFileExceptionHistoryService>()
                .SingleInstance();

            // DefaultFileSystemSearchProvider is exposed as IFileSystemSearchProvider and as
            // itself in one registration. MftBasedSearchProvider below is registered only under
            // its own type, so it is never returned for IFileSystemSearchProvider.
            builder.RegisterType<DefaultFileSystemSearchProvider>()
                .As<IFileSystemSearchProvider>()
                .AsSelf()
                .SingleInstance();

            builder.RegisterType<WindowsDiskManager>()
                .As<IDiskManager>()
                .SingleInstance();

            builder.RegisterType<FileSystemEntryFilterer>()
                .As<IFileSystemEntryFilterer>()
                .SingleInstance();

            // FileSystemEntryManager is InstancePerDependency, so each component that depends on
            // IFileSystemEntryManager gets its own manager.
            builder.RegisterType<FileSystemEntryManager>()
                .As<IFileSystemEntryManager>()
                .InstancePerDependency();

            builder.RegisterType<PhysicalFileSystemDiscoverer>()
                .As<IPhysicalFileSystemDiscoverer>()
                .SingleInstance();

            builder.RegisterType<MftFileSystemDiscoverer>()
                .AsSelf()
                .SingleInstance();

            builder.RegisterType<MftBasedSearchProvider>()
                .AsSelf()
                .SingleInstance();

            builder.RegisterType<FileSystemIndexFixer>()
                .As<IFileSystemIndexFixer>()
                .SingleInstance();

            // FileSystemCloudService is registered a second time, as IExceptionProcessor of
            // EmailBackupProfile; as a separate registration, it is a different singleton from the
            // one behind IFileSystemCloudService.
            builder.RegisterType<FileSystemCloudService>()
                .As<IExceptionProcessor<EmailBackupProfile>>()
                .SingleInstance();
        }

        /// <summary>
        /// Registers the installation module, context, factories and service as single instances.
        /// </summary>
        public static void RegisterInstallationModule(ContainerBuilder builder)
        {
            builder.RegisterType<InstallationModule>()
                .As<IInstallationModule>()
                .SingleInstance();

            builder.RegisterType<InstallationContext>()
                .As<IInstallationContext>()
                .SingleInstance();

            builder.RegisterType<InstallationObjectFactory>()
                .As<IInstallationObjectFactory>()
                .SingleInstance();

            builder.RegisterType<InstallationMessageFactory>()
                .As<IInstallationMessageFactory>()
                .SingleInstance();

            builder.RegisterType<InstallationEventFactory>()
                .As<IInstallationEventFactory>()
                .SingleInstance();

            builder.RegisterType<InstallationService>()
                .As<IInstallationService>()
                .SingleInstance();
        }

        /// <summary>
        /// Registers the global configuration, runtime info, common context and factories, stores
        /// and collections, a stream compressor, the AutoMapper setup, the JSON serializer settings
        /// and the TPL event dispatcher.
        /// </summary>
        public static void RegisterInteroperabilityModule(ContainerBuilder builder)
        {
            builder.RegisterType<GlobalConfiguration>()
                .As<IGlobalConfiguration>()
                .SingleInstance();

            builder.RegisterType<RuntimeInfo>()
                .As<IRuntimeInfo>()
                .SingleInstance();

            builder.RegisterType<EventFactory>()
               .As<IEventFactory>()
               .SingleInstance();

            builder.RegisterType<ServiceMessageFactory>()
                .As<IServiceMessageFactory>()
                .SingleInstance();

            builder.RegisterType<CommonContext>()
                .As<ICommonContext>()
                .SingleInstance();

            builder.RegisterType<CommonObjectFactory>()
                .As<ICommonObjectFactory>()
                .SingleInstance();

            builder.RegisterType<CommonEventFactory>()
                .As<ICommonEventFactory>()
                .SingleInstance();

            builder.RegisterType<CommonMessageFactory>()
                .As<ICommonMessageFactory>()
                .SingleInstance();

            builder.RegisterType<ServiceStore>()
                .As<IServiceStore>()
                .SingleInstance();

            builder.RegisterType<DataCollection>()
                .As<IDataCollection>()
                .SingleInstance();

            builder.RegisterType<LookupCollection>()
                .As<ILookupCollection>()
                .SingleInstance();

            builder.RegisterType<SynchronizationHelper>()
                .As<ISynchronizationHelper>()
                .SingleInstance();

            builder.RegisterType<DefaultStreamCompressor>()
                .As<IStreamCompressor>()
                .SingleInstance();

            #region AutoMapper

            // The delegate runs on the first resolve of MapperConfiguration or IMapper, and the
            // result is then kept as a single instance. It adds the type-mapping profiles listed
            // below and then enables expression mapping, so IMapper can also translate LINQ
            // expressions between mapped types.
            builder.Register(context => new MapperConfiguration(config =>
                {
                    // Func of ICommonContext is Autofac's generated factory: each call resolves
                    // ICommonContext, here the singleton CommonContext, at the moment it is
                    // called. Passing the factory instead of the context lets the two API profiles
                    // reach the context when they need it rather than while the configuration is
                    // being built.
                    var commonContextFactory = context.Resolve<Func<ICommonContext>>();

                    // Interoperability related mappings
                    config.AddProfile<InteroperabilityTypeMappingProfile>();

                    // API related mappings
                    config.AddProfile(new CloudApiTypeMappingProfile(commonContextFactory));
                    config.AddProfile(new ApiServiceTypeMappingProfile(commonContextFactory));

                    // AutoMapper Cloneable types related mappings
                    config.AddProfile<CloneableTypeMappingProfile>();

                    // DataAccess related mappings
                    config.AddProfile<DataAccessTypeMappingProfile>();

                    // Communication related mappings
                    config.AddProfile<CommunicationTypeMappingProfile>();
                    
                    // Integration related mappings
                    config.AddProfile<IntegrationTypeMappingProfile>();
                    
                    // Include the ExpressionMapping
                    config.AddExpressionMapping();
                })).AsSelf()
                .SingleInstance();

            // IMapper is created once from the singleton configuration; its first resolve also
            // triggers building that configuration if nothing has resolved it yet.
            builder.Register(context => context.Resolve<MapperConfiguration>().CreateMapper())
                .As<AutoMapper.IMapper>()
                .SingleInstance();

            #endregion

            #region Serialization

            // The Newtonsoft settings and the System.Text.Json options are registered as the
            // objects those SerializationExtensions static properties returned when this ran, and
            // the same objects are injected everywhere.
            builder.RegisterInstance(SerializationExtensions.JsonSerializerSettings)
                .As<JsonSerializerSettings>()
                .SingleInstance();

            builder.RegisterInstance(SerializationExtensions.JsonSerializerOptions)
                .As<System.Text.Json.JsonSerializerOptions>()
                .SingleInstance();

            #endregion

            #region EventDispatcher

            // TPLConsumer is an open generic: asking for IConsumer of an event type builds a new
            // TPLConsumer closed over that type on every resolve.
            builder.RegisterGeneric(typeof(TPLConsumer<>))
                .As(typeof(Interoperability.EventDispatcher.IConsumer<>))
                .InstancePerDependency();

            // TPLEventBus is one registration exposed as both IEventBus and IPublisher, so
            // CreateTopics, which resolves IEventBus, and every publisher work on the same bus
            // instance.
            builder.RegisterType<TPLEventBus>()
               .As<Interoperability.EventDispatcher.IEventBus>()
               .As<Interoperability.EventDispatcher.IPublisher>()
               .SingleInstance();

            #endregion
        }

        /// <summary>
        /// Registers the logging module and service; the build callback resolves ILoggingModule and
        /// starts it before the application manager.
        /// </summary>
        public static void RegisterLoggingModule(ContainerBuilder builder)
        {
            builder.RegisterType<LoggingModule>()
                .As<ILoggingModule>()
                .SingleInstance();

            builder.RegisterType<LoggingService>()
                .As<ILoggingService>()
                .SingleInstance();
        }

        /// <summary>
        /// Registers the integration module with its context and factories, plus the external
        /// license service, each as one shared instance.
        /// </summary>
        public static void RegisterIntegrationModule(ContainerBuilder builder)
        {
            builder.RegisterType<IntegrationModule>()
                .As<IIntegrationModule>()
                .SingleInstance();

            builder.RegisterType<IntegrationContext>()
                .As<IIntegrationContext>()
                .SingleInstance();

            builder.RegisterType<IntegrationObjectFactory>()
                .As<IIntegrationObjectFactory>()
                .SingleInstance();

            builder.RegisterType<IntegrationMessageFactory>()
                .As<IIntegrationMessageFactory>()
                .SingleInstance();

            builder.RegisterType<IntegrationEventFactory>()
                .As<IIntegrationEventFactory>()
                .SingleInstance();

            builder.RegisterType<ExternalLicenseService>()
                .As<IExternalLicenseService>()
                .SingleInstance();
        }

        /// <summary>
        /// Initialises the journals through USNBackup.Utility only when the runtime context reports
        /// Windows and the OS version is at least 6.2. Resolution goes through StaticContext, so
        /// this has to run after the container's build callback; Configure calls it right after
        /// InitLibrary.
        /// </summary>
        public static void InitAllJournals()
        {
            // IRuntimeService is resolved from the root scope stored by the build callback, not
            // injected, because this method is static.
            IRuntimeService runtimeService = StaticContext.AutofacServiceProvider.Resolve<IRuntimeService>();

            // The platform comes from the runtime service's context rather than from
            // OperatingSystem, so what that context reports decides whether the journals are
            // touched.
            if (runtimeService.Context.Runtime.CurrentPlatform == Platform.Windows)
            {
                // Because && binds tighter than ||, the test reads: Major greater than 6, or Major
                // equal to 6 with Minor at least 2. For example, 10.0 passes on the first part,
                // 6.3 and 6.2 pass on the second, and 6.1 fails both, so the journals are left
                // alone.
                if (Environment.OSVersion.Version.Major > 6 ||
                    Environment.OSVersion.Version.Major == 6 && Environment.OSVersion.Version.Minor >= 2)
                {
                    USNBackup.Utility.InitAllJournals();
                }
            }
        }

        /// <summary>
        /// Registers two ActivityAutomatizationManager classes that share a simple name, one from
        /// FolderBackup and one from DatabaseBackup. The fully qualified names pair each class with
        /// the IActivityAutomatizationManager from the matching Interoperability namespace.
        /// </summary>
        public static void RegisterAutomazitationActivityComponents(ContainerBuilder builder)
        {
            builder.RegisterType<FolderBackup.Components.ActivityAutomatizationManager>()
                .As<Interoperability.Domains.FolderBackup.Service.IActivityAutomatizationManager>()
                .SingleInstance();

            builder.RegisterType<DatabaseBackup.Component.ActivityAutomatizationManager>()
                .As<Interoperability.Domains.DatabaseBackup.Service.IActivityAutomatizationManager>()
                .SingleInstance();
        }
    }
}
