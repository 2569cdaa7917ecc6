/*
 * Shared runtime state for the desktop backup client, declared as an interface whose static
 * members hold process-wide values and whose default instance members forward to them. The static
 * constructor fixes the platform and the workspace paths from appsettings.json, which
 * ConfigurationS reads once, and sets the default bandwidth, schedule and monitored-file settings.
 * Each helper comes as a static form ending in S plus an instance form that calls it, so
 * implementers and static code share one logger, one data-repository mode and one
 * garbage-collection throttle. Further helpers run child processes, watch CPU load and read or
 * write key:value lines in an init.config file under the workspace.
 */
using System.Diagnostics;
using Autofac;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Audit;
using Sytetor.Backup.Desktop.Interoperability.Base.ExceptionHandling;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Notification;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.ResourceMonitoring;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Tools;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.HeartBeat;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Logging.Model;
using Serilog.Core;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component.Tools;
using File = System.IO.File;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Common {
    public interface IRuntimeInfo {
        /// <summary>
        /// Window size: averages use the newest 10 samples, and no CPU check runs until the history
        /// holds at least that many.
        /// </summary>
        private const int NumberOfSamples = 10;

        private static readonly object _garbageCollectionLock = new object();
        /// <summary>
        /// Calls that come less than 3 seconds after the previous collection finished return
        /// without collecting.
        /// </summary>
        private static readonly TimeSpan _garbageCollectionMinFrequency = TimeSpan.FromSeconds(3);
        private static readonly TimeSpan _garbageCollectionMinForceFrequency = TimeSpan.FromSeconds(30);
        private static readonly TimeSpan _garbageCollectionMaxForceFrequency = TimeSpan.FromMinutes(5);
        ILogger CentralLogger { get; }
        AppConfiguration Configuration { get; }
        string DiagnosticsFolderPath { get; }
        string CurrentOsUser { get; set; }
        string CurrentAccountUser { get; set; }
        ApplicationStatusDescriptor Application { get; }
        IList<LicensingInfo> LicensingStatus { get; set; }
        CloudServiceStatus CloudServiceStatus { get; set; }
        CloudServiceAuthenticationStatus AuthenticationStatus { get; set; }
        InstallationStatus InstallationStatus { get; set; }
        bool HasValidLicense { get; set; }
        CloudServiceQuotaStatus QuotaStatus { get; set; }
        LocalResourcesStatus ResourcesStatus { get; set; }
        string CloudServiceToken { get; set; }
        string CloudServiceRefreshToken { get; set; }
        UserInfo UserInfo { get; set; }
        DataAccess.Model.Installation ActiveInstallation { get; set; }
        IEnumerable<Folder> ReInstallFolders { get; set; }
        DateTime HeartBeatSendDate { get; set; }
        DateTime UserAttemptedAuthenticationAt { get; set; }
        BandwidthScheduleItem CurrentBandwidthSchedule { get; }
        WorkScheduleItem CurrentWorkSchedule { get; }
        Bandwidth DownloadBandwidth { get; }
        Bandwidth UploadBandwidth { get; }
        long MonitorableFileMaxSize { get; }
        bool HasEncryptionKey { get; set; }
        bool HasCloudConfiguration { get; set; }
        bool EventPublishingEnabled { get; set; }
        bool HasActiveFileSynchronization { get; set; }
        bool IsUserInterfaceLocked { get; set; }
        LoggingLevelSwitch LogLevelSwitch { get; set; }
        LogSinks LogSinks { get; set; }
        IList<Notification.Notification> Notifications { get; }
        string LatestProductVersion { get; set; }
        IDictionary<DateTime, string> UnauthorizedBackendCalls { get; set; }
        IMonitoredFilesBackupSettings MonitoredFilesBackupSettings { get; }
        HeartBeatSendResponseInfo LastHeartBeatResponse { get; set; }

        private static ConfigurationBuilder _configurationBuilder;
        public static readonly Bandwidth DefaultDownloadBandwidth;
        public static readonly Bandwidth DefaultUploadBandwidth;
        protected static readonly BandwidthScheduleItem DefaultBandwidthScheduleItem;
        protected static readonly WorkScheduleItem DefaultWorkScheduleItem;
        protected static readonly MonitoredFilesBackupSettings DefaultMonitoredFilesBackupSettings;
        bool Validate(out string validationResult);
        void Refresh();
        ApplicationStatus GetWorkScheduleAppliedApplicationStatusAsync();
        bool CreateFolder(string path, string description);
        bool CreateFile(string path, string description);
        FileSystemEntryReference GetSystemRootReference();

        /// <summary>
        /// Never returns: it loops forever on the calling thread, so it needs a thread of its own.
        /// Each pass sleeps refreshInterval, adds a sample, drops samples older than 20 seconds and
        /// then checks the newest ten.
        /// </summary>
        static void MonitorUsageS(TimeSpan refreshInterval) {
            ResourceMonitorItem.ReadCurrent();

            while (true) {
                Thread.Sleep(refreshInterval);

                // Refresh the current utilization
                ResourceMonitor.Add(ResourceMonitorItem.ReadCurrent());

                // Update Items in List based on Date
                ResourceMonitor.RemoveAll(item => item.Date < DateTime.Now.AddSeconds(-20));

                // Create list of the latest samples
                var lastMonitorItems = ResourceMonitor.OrderByDescending(item => item.Date).Take(NumberOfSamples)
                    .ToList();

                // Example: with a 1-second interval about ten samples fit in the 20-second window,
                // so checks start after roughly ten passes.
                if (ResourceMonitor.Count < NumberOfSamples) {
                    continue;
                }

                var highCpuThreshold = 60;
                // The newest ten samples must average at least 60 percent total CPU; five at 50
                // and five at 70 average 60 and trigger the warning.
                var highCpuSituation = lastMonitorItems.Average(item => item.CpuPercentTotal2) >= highCpuThreshold;

                if (!highCpuSituation) {
                    continue;
                }

                var item = lastMonitorItems.First();
                var message = $@"High resource usage detected (CPU utilization): 
                        CPU Utilization - All Processes - Average           : {lastMonitorItems.Average(item => item.CpuPercentTotal2):f2}%, 
                        CPU Utilization - All Processes - Current           : {item.CpuPercentTotal2:f2}%,
                        CPU Utilization - SytetorBackupNow - Average       : {lastMonitorItems.Average(item => item.CpuPercentSelf2):f2}%
                        CPU Utilization - SytetorBackupNow - Current       : {item.CpuPercentSelf2:f2}%";
                // CentralLoggerS must have been set through SetCentralLoggerS before this point,
                // because it is called here without a null check.
                CentralLoggerS.LogWarning(message);
                lastMonitorItems.Clear();
                // Emptying the history means the next warning needs ten fresh samples, so one
                // sustained spike does not log on every pass.
                ResourceMonitor.Clear();
            }
        }

        /// <summary>
        /// Blocks the caller in the same way as the static form it forwards to.
        /// </summary>
        public void MonitorUsage(TimeSpan refreshInterval) {
            MonitorUsageS(refreshInterval);
        }

        /// <summary>
        /// Shared by every caller of MonitorUsageS and holds only samples from the last 20 seconds.
        /// </summary>
        private static readonly List<ResourceMonitorItem> ResourceMonitor = new List<ResourceMonitorItem>();

        private static DateTime _lastGarbageCollectionTime;
        private static DateTime _lastForcedGarbageCollectionTime;

        /// <summary>
        /// Serialised by _garbageCollectionLock and throttled to one run per 3 seconds: calls at 0
        /// s and 2 s collect once, and a call at 4 s collects again.
        /// </summary>
        public static void CollectGarbageS(bool forced = true, bool compact = true) {
            lock (_garbageCollectionLock) {
                if (_lastGarbageCollectionTime > DateTime.Now - _garbageCollectionMinFrequency) {
                    return;
                }

                forced = forced && _lastForcedGarbageCollectionTime < DateTime.Now - _garbageCollectionMinForceFrequency || _lastForcedGarbageCollectionTime < DateTime.Now - _garbageCollectionMaxForceFrequency;
                compact = compact && _lastForcedGarbageCollectionTime < DateTime.Now - _garbageCollectionMinForceFrequency || _lastForcedGarbageCollectionTime < DateTime.Now - _garbageCollectionMaxForceFrequency;

                forced = true;
                compact = true;

                // Both flags are true at this point, so each call is a forced, blocking,
                // compacting collection of generation 0, then 1, then 2, followed by the full
                // collection below.
                GC.Collect(0, forced ? GCCollectionMode.Forced : GCCollectionMode.Optimized, forced, compact);
                GC.Collect(1, forced ? GCCollectionMode.Forced : GCCollectionMode.Optimized, forced, compact);
                GC.Collect(2, forced ? GCCollectionMode.Forced : GCCollectionMode.Optimized, forced, compact);

                if (forced || compact) {
                    GC.Collect();
                    _lastForcedGarbageCollectionTime = DateTime.Now;
                }

                // Waiting here lets the finalizers of objects freed by these collections run
                // before the time is stamped and the lock is released.
                GC.WaitForPendingFinalizers();

                // Stamped after the work finishes, so the 3-second gap counts from the end of the
                // last collection.
                _lastGarbageCollectionTime = DateTime.Now;
            }
        }

        static string SystemRootPath => string.Empty;
        static Platform CurrentPlatformS { get; }

        /// <summary>
        /// Sets the machine paths once, after ConfigurationS is read: the workspace is
        /// ProgramData/OrganizationName/ProductNameNormalized, temporary files go to the configured
        /// TempDirectoryPath or the workspace's Temp folder, and paths compare without case only on
        /// Windows.
        /// </summary>
        static IRuntimeInfo() {
            // Picks the platform once per process from the running OS; anything other than
            // Windows, Linux or macOS becomes Platform.Other.
            CurrentPlatformS = OperatingSystem.IsWindows() ? Platform.Windows
                : OperatingSystem.IsLinux() ? Platform.Linux
                : OperatingSystem.IsMacOS() ? Platform.MacOs
                : Platform.Other;
            PathComparisonStyleS = CurrentPlatformS == Platform.Windows ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            ExecutionPathS = AppContext.BaseDirectory;
            // Parent of the current user's profile, e.g. C:\Users\someone gives C:\Users, the
            // folder that holds all profiles.
            UserProfilesDirectoryPathS = Path.GetDirectoryName(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
            // When ConfigurationS is null, Path.Join skips the missing part, and the workspace
            // paths fall back to the shared application-data folder itself.
            OrganizationWorkspacePathS = Path.Join(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), ConfigurationS?.OrganizationName);
            WorkspacePathS = Path.Join(OrganizationWorkspacePathS, ConfigurationS?.ProductNameNormalized);
            TempFolderPathS = ConfigurationS?.TempDirectoryPath ?? Path.Join(WorkspacePathS, "Temp");
            DirectoryExclusionKeywordsS = new List<string>();
            // Without a policy: no bandwidth limit, and one all-day online work and bandwidth schedule.
            DefaultDownloadBandwidth = new Bandwidth { Enabled = false };
            DefaultUploadBandwidth = new Bandwidth { Enabled = false };
            DefaultBandwidthScheduleItem = new BandwidthScheduleItem { From = TimeSpan.Zero, To = TimeSpan.FromDays(1), DownloadBandwidth = DefaultDownloadBandwidth, UploadBandwidth = DefaultUploadBandwidth };
            DefaultWorkScheduleItem = new WorkScheduleItem { From = TimeSpan.Zero, To = TimeSpan.FromDays(1), Mode = RunningMode.Online };
            // Without a policy every extension is backed up on change.
            DefaultMonitoredFilesBackupSettings = new MonitoredFilesBackupSettings { InstantBackupExtensionsFilter = new Filter.ExtensionFilter { Mode = Base.Filter.FilterMode.BlackList, Value = [] } };
        }

        /// <summary>
        /// Static initializers run before the static constructor body, so this runs first. A
        /// missing appsettings.json throws here and the type then fails to initialize. The result
        /// is null when the AppConfiguration section is absent, which is why the static constructor
        /// reads it with ?.
        /// </summary>
        static AppConfiguration ConfigurationS { get; } = ((Func<AppConfiguration>)(() => {
            if (_configurationBuilder == null) {
                _configurationBuilder = new ConfigurationBuilder();
            }

            _configurationBuilder.AddJsonFile("appsettings.json");
            var _configuration = _configurationBuilder.Build();

            var appConfiguration = _configuration.GetSection("AppConfiguration").Get<AppConfiguration>();

            var boundAppConfiguration = new AppConfiguration();
            _configuration.GetSection("AppConfiguration").Bind(boundAppConfiguration);

            return appConfiguration;
        }))();

        static CoreApiConfiguration CoreApiS { get; } = new();
        static string UserProfilesDirectoryPathS { get; }
        static string OrganizationWorkspacePathS { get; }
        static string WorkspacePathS { get; }
        static string TempFolderPathS { get; }
        static string ExecutionPathS { get; }
        static List<string> DirectoryExclusionKeywordsS { get; }
        static StringComparison PathComparisonStyleS { get; }

        /// <summary>
        /// Instance accessors like this one forward to the statics, so every implementation sees
        /// the same values.
        /// </summary>
        StringComparison PathComparisonStyle {
            get { return PathComparisonStyleS; }
        }

        public static ILogger CentralLoggerS { get; protected set; }

        public static DataRepositoryWorkMode DataRepositoriesWorkModeS { get; set; } = DataRepositoryWorkMode.Full;

        DataRepositoryWorkMode DataRepositoriesWorkMode {
            get => DataRepositoriesWorkModeS;
            set => DataRepositoriesWorkModeS = value;
        }

        Platform CurrentPlatform => CurrentPlatformS;
        string UserProfilesDirectoryPath => UserProfilesDirectoryPathS;
        string OrganizationWorkspacePath => OrganizationWorkspacePathS;
        string WorkspacePath => WorkspacePathS;
        string TempFolderPath => TempFolderPathS;
        string ExecutionPath => ExecutionPathS;
        List<string> DirectoryExclusionKeywords => DirectoryExclusionKeywordsS;

        /// <summary>
        /// True only when all five hold: the user is authenticated, an installation is active, a
        /// cloud configuration is present, the service is online and the token is not blank.
        /// </summary>
        public bool CanUseCloudBasicServices =>
            AuthenticationStatus == CloudServiceAuthenticationStatus.Authenticated
            && ActiveInstallation != null
            && HasCloudConfiguration
            && CloudServiceStatus == CloudServiceStatus.Online
            && !string.IsNullOrWhiteSpace(CloudServiceToken);

        /// <summary>
        /// Member services also need a valid license and a quota status other than NoQuota.
        /// </summary>
        public bool CanUseCloudMemberServices =>
            CanUseCloudBasicServices
            && HasValidLicense
            && QuotaStatus != CloudServiceQuotaStatus.NoQuota;

        public void CollectGarbage(bool forced = true, bool compact = true) {
            CollectGarbageS(forced, compact);
        }

        /// <summary>
        /// Process-wide: MonitorUsageS and ExecuteProcessS write through this logger, and
        /// ExecuteProcessS skips logging while it is null.
        /// </summary>
        public static void SetCentralLoggerS(ILogger logger) {
            CentralLoggerS = logger;
        }

        public void SetCentralLogger(ILogger logger) {
            SetCentralLoggerS(logger);
        }

        /// <summary>
        /// Looks for backupnow.config in the parent of the workspace folder and matches whole lines
        /// exactly and case-sensitively, so a line ' debug' does not match 'debug'. A missing file
        /// gives false.
        /// </summary>
        static bool HasPersonalConfigS(string configValue) {
            var configPath = Path.Join(Directory.GetParent(WorkspacePathS)?.FullName, "backupnow.config");
            return File.Exists(configPath) && File.ReadAllLines(configPath).Contains(configValue);
        }

        public bool HasPersonalConfig(string configValue) {
            return HasPersonalConfigS(configValue);
        }

        /// <summary>
        /// Standard output and error are read asynchronously before WaitForExit, so a child that
        /// fills a pipe is not left waiting for a reader. outputReadDelay, zero by default, is
        /// waited after exit before the read results are taken.
        /// </summary>
        public static void ExecuteProcessS(string executablePath, string arguments, bool loggingEnabled = true, bool throwErrors = false, TimeSpan outputReadDelay = default) {
            using var process = new Process();
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.RedirectStandardInput = true;
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.RedirectStandardError = true;
            process.StartInfo.FileName = executablePath;
            process.StartInfo.Arguments = arguments;

            if (loggingEnabled) {
                process.OutputDataReceived += (_, args) => {
                    CentralLoggerS?.LogDebug(args.Data);
                };
            }

            process.Start();
            var outputTask = process.StandardOutput.ReadToEndAsync();
            var errorTask = process.StandardError.ReadToEndAsync();
            process.WaitForExit();
            Task.Delay(outputReadDelay).ConfigureAwait(false).GetAwaiter().GetResult();
            var output = outputTask.GetAwaiter().GetResult();
            var error = errorTask.GetAwaiter().GetResult();

            if (loggingEnabled && !string.IsNullOrWhiteSpace(output)) {
                CentralLoggerS?.LogDebug("Output: {output}", output);
            }

            // Only non-blank standard-error text counts as failure here; the exit code is not
            // read. With throwErrors the text goes into the thrown exception instead of the log.
            if (!string.IsNullOrWhiteSpace(error)) {
                if (throwErrors) {
                    // Resolves the runtime service from the Autofac container to build the
                    // exception, so the container must be set up before a throwing call.
                    var coreService = StaticContext.AutofacServiceProvider.Resolve<IRuntimeService>();
                    throw coreService.Context.MessageFactory.CreateActivityException(
                        coreService, ActivityOrigin.LocalService, ActivityDomain.Core, ActivityCharacteristics.Execute,
                        ActivityExceptionType.ActivityFailure, 0, "Process execution failed!", error);
                }

                CentralLoggerS?.LogDebug("Error: {error}", error);
            }
        }

        public void ExecuteProcess(string executablePath, string arguments, bool loggingEnabled = true, bool throwErrors = false, TimeSpan outputReadDelay = default) {
            ExecuteProcessS(executablePath, arguments, loggingEnabled, throwErrors, outputReadDelay);
        }

        /// <summary>
        /// Reads key:value lines from Data\External\init.config under the workspace, and the first
        /// line that starts with the key and a colon wins. The split at the first colon keeps later
        /// colons in the value, so 'a:b:c' with key 'a' gives 'b:c'. A missing file or key gives
        /// null.
        /// </summary>
        public static string GetInitConfigEntryValueS(string entryKey) {
            var configPath = Path.Join(WorkspacePathS, "Data\\External\\init.config");

            if (!File.Exists(configPath)) {
                return null;
            }

            return File.ReadAllLines(configPath).FirstOrDefault(line => line.StartsWith(entryKey + ":"))?.Split(':', 2)[1];
        }

        public string GetInitConfigEntryValue(string entryKey) {
            return GetInitConfigEntryValueS(entryKey);
        }

        /// <summary>
        /// Creates the folder and an empty file when needed, then replaces the first matching line
        /// in place or appends a new one at the end; with removeEntry it deletes that line instead.
        /// Returns true on every path, and I/O errors surface as exceptions.
        /// </summary>
        public static bool SetInitConfigEntryValueS(string entryKey, string entryValue, bool removeEntry = false) {
            var configPath = Path.Join(WorkspacePathS, "Data\\External\\init.config");

            if (!File.Exists(configPath)) {
                if (removeEntry) {
                    // The file does not exists and the id entry was meant to be removed, no need to create it then
                    return true;
                }

                if (!Directory.Exists(Path.GetDirectoryName(configPath))) {
                    Directory.CreateDirectory(Path.GetDirectoryName(configPath));
                }

                File.Create(configPath).Close();
            }

            var lines = File.ReadAllLines(configPath).ToList();
            // When no line matches, FirstOrDefault yields null and IndexOf returns -1.
            var lineIndex = lines.IndexOf(lines.FirstOrDefault(line => line.StartsWith(entryKey + ":")));

            if (lineIndex == -1) {
                if (removeEntry) {
                    return true;
                }

                lineIndex = lines.Count;
            } else {
                // Removing and reinserting at the same index keeps the entry's position:
                // ['a:1','b:2'] with b set to 3 becomes ['a:1','b:3']. Later duplicates of the key
                // stay untouched.
                lines.RemoveAt(lineIndex);
            }

            if(!removeEntry)
                lines.Insert(lineIndex, entryKey + ":" + entryValue);

            File.WriteAllLines(configPath, lines);
            return true;
        }

        public bool SetInitConfigEntryValue(string entryKey, string entryValue, bool removeEntry = false) {
            return SetInitConfigEntryValueS(entryKey, entryValue, removeEntry);
        }
    }
}
