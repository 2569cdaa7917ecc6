/*
 * A Windows service hosts an automatic updater backend and supervises a worker executable that
 * sits next to it. OnStart configures the backend and checks for updates, unless the backend is
 * closing to install. It then checks again every hour through CheckManual and, through Recycle,
 * starts a watched copy of the worker. StartServiceProcess relaunches the worker whenever it
 * exits, as long as _keepServiceProcessAlive is true, and Recycle clears that flag before killing
 * anything. When an update has been downloaded, the worker and the GUI are killed without a
 * restart, and then the update is installed.
 */
using System;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using wyDay.Controls;

namespace Sytetor.Backup.Desktop.WindowsService
{
    public class WindowsService : ServiceBase
    {
        public WindowsService()
        {
            // Sets ServiceName, which OnStart later passes to the updater backend.
            InitializeComponent();

            // The log file is only pre-created when the directory is new; StreamWriter in append
            // mode creates the file anyway if it is absent.
            if (!Directory.Exists(ProgramDataDirectoryPath))
            {
                Directory.CreateDirectory(ProgramDataDirectoryPath);

                if (!File.Exists(UpdaterLogPath))
                    File.Create(UpdaterLogPath).Close();
            }
        }

        /// <summary>
        /// Serializes log writes from the service thread, the hourly loop, the watcher task and the
        /// updater event handlers.
        /// </summary>
        private static readonly object LogLock = new object();
        /// <summary>
        /// Falls back to a fixed path when the app setting is absent.
        /// </summary>
        private static readonly string ProgramDataDirectoryPath = ConfigurationManager.AppSettings["ProgramDataDirectoryPath"] ?? @"C:\ProgramData\Fabrikam Software\Yedek Dosya\";
        private static readonly string UpdaterLogPath = Path.Combine(ProgramDataDirectoryPath, @"updateLogs.txt");

        /// <summary>
        /// Keeps ".exe" for launching, and Recycle strips it because GetProcessesByName expects a
        /// name without an extension.
        /// </summary>
        private static readonly string ServiceProcessName = "YedekDosya.exe";
        private static readonly string GuiProcessName = "CloudBackupUI";

        private static AutomaticUpdaterBackend auBackend;
        /// <summary>
        /// Shared between StartServiceProcess, its watcher task and Recycle.
        /// </summary>
        private static Process _process;
        /// <summary>
        /// Read by the watcher after each exit; false means an exit is expected and must not
        /// trigger a relaunch.
        /// </summary>
        private bool _keepServiceProcessAlive = true;

        protected override void OnStart(string[] args)
        {
            auBackend = new AutomaticUpdaterBackend()
            {
                GUID = "00000000-0000-0000-0000-000000000000",
                UpdateType = UpdateType.Automatic,
                ServiceName = ServiceName
            };

            Log("Update service is starting...");

            // Subscribing before Initialize and AppLoaded means the handlers receive any events
            // those calls raise.
            auBackend.ReadyToBeInstalled += AuBackend_ReadyToBeInstalled;
            auBackend.UpdateSuccessful += new SuccessHandler(AuBackend_UpdateSuccessful);

            auBackend.Initialize();
            auBackend.AppLoaded();
            // When ClosingForInstall is set, the backend is heading into an install, so no check
            // is started.
            if (!auBackend.ClosingForInstall)
            {
                CheckManual();
            }

            // This loop never ends; it blocks a thread-pool thread and calls CheckManual once an
            // hour.
            Task.Run(() => 
            {
                var timeSpan = new TimeSpan(1, 0, 0);

                while (true)
                {
                    Thread.Sleep(timeSpan);
                    CheckManual();
                }
            });

            // Kills any running worker by name, leaves the GUI alone and starts a fresh watched
            // worker.
            Recycle(killServiceProcesses: true, killGuiProcesses: false, restartServiceProcess: true);
        }

        protected override void OnStop()
        {
            // Kills the worker and the GUI; restartServiceProcess is false, so the watcher loop
            // ends instead of relaunching.
            Recycle(killServiceProcesses: true, killGuiProcesses: true, restartServiceProcess: false);
        }

        private static void CheckManual()
        {
            // Example: last check 50 minutes ago with the backend idle starts both services if
            // they are stopped, and the second test below also forces a check; at 10 minutes only
            // the forced check runs; at 3 minutes neither runs.
            if ((DateTime.Now - auBackend.LastCheckDate).TotalMinutes > 45D && auBackend.UpdateStepOn == UpdateStepOn.Nothing)
            {
                try
                {
                    using (ServiceController svcc = new ServiceController())
                    {
                        svcc.ServiceName = "SytetorBackupNow";
                        Log("Starting client service");

                        if (svcc.Status == ServiceControllerStatus.Stopped)
                            svcc.Start();
                    }

                    using (ServiceController svcc = new ServiceController())
                    {
                        svcc.ServiceName = "NarUtilityService";
                        Log("Starting utility service");

                        if (svcc.Status == ServiceControllerStatus.Stopped)
                            svcc.Start();
                    }
                }
                catch { }
            }

            Log("UpdateStepon is " + auBackend.UpdateStepOn);

            if ((DateTime.Now - auBackend.LastCheckDate).TotalMinutes > 5D && auBackend.UpdateStepOn == UpdateStepOn.Nothing)
            {
                Log("Forcing to check update..");
                auBackend.ForceCheckForUpdate();
            }
        }

        private void AuBackend_UpdateSuccessful(object sender, SuccessArgs e)
        {
        }

        private void AuBackend_ReadyToBeInstalled(object sender, EventArgs e)
        {
            // Acts only once the download has finished; the event is ignored at any other step.
            if (auBackend.UpdateStepOn == UpdateStepOn.UpdateDownloaded)
            {
                Log("Update is ready.");
                try
                {
                    // The worker and the GUI are shut down with no restart before InstallNow;
                    // failures from either call are written to the log.
                    Recycle(killServiceProcesses: true, killGuiProcesses: true, restartServiceProcess: false);
                    auBackend.InstallNow();
                }
                catch (Exception ex)
                {
                    Log(ex.Message + " " + ex.StackTrace);
                }
            }
        }

        private Task StartServiceProcess()
        {
            // Replaces any earlier child; the null-conditional calls skip the first launch.
            _process?.Kill();
            _process?.Dispose();

            // Resolved from the entry assembly's folder, so the lookup doesn't depend on the
            // current working directory.
            _process = new Process { StartInfo = new ProcessStartInfo { FileName = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), ServiceProcessName) } };
            _process.Start();

            // Watches and re-starts the _process.
            var keepServiceProcessAliveTask = Task.Run(() =>
            {
                Log($"Starting to watch the service process. KeepServiceProcessAlive: {(_keepServiceProcessAlive ? "on" : "off")}.");
                while (_keepServiceProcessAlive)
                {
                    // Blocks until the child ends, then relaunches the same Process object while
                    // the flag stays true.
                    _process.WaitForExit();
                    if (!_keepServiceProcessAlive)
                    {
                        Log($"Stopping to watch the service process. KeepServiceProcessAlive: {(_keepServiceProcessAlive ? "on" : "off")}.");
                        break;
                    }
                    else
                    {
                        Log($"Re-starting the service process. KeepServiceProcessAlive is on and the watched process ended.");
                        _process.Start();
                    }
                }
            });
            // Recycle doesn't await this task; each call starts its own watcher.
            return keepServiceProcessAliveTask;
        }

        private bool Recycle(bool killServiceProcesses = true, bool killGuiProcesses = true, bool restartServiceProcess = true)
        {
            var success = true;

            // Cleared before the kill so the watcher sees false when WaitForExit returns and
            // stops.
            _keepServiceProcessAlive = false;

            Log($"Recycling the service process...");

            if (_process != null)
            {
                Log($"Killing the owned service processes...");
                try
                {
                    _process.Kill();
                }
                catch (Exception ex)
                {
                    Log(ex.Message + " " + ex.StackTrace);
                }

                // Waits one second after the kill before the name-based scans below.
                Task.Delay(1000).Wait();
            }

            // "YedekDosya.exe" becomes "YedekDosya", which matches every process with that name,
            // including ones not started here.
            if (killServiceProcesses)
                Process.GetProcessesByName(ServiceProcessName.Substring(0, ServiceProcessName.LastIndexOf(".exe", StringComparison.OrdinalIgnoreCase))).ToList().ForEach(process =>
                {
                    Log($"Killing a service process: {process.ProcessName}");
                    try
                    {
                        process.Kill();
                    }
                    catch (Exception ex)
                    {
                        Log(ex.Message + " " + ex.StackTrace);
                    }
                });

            if (killGuiProcesses)
                Process.GetProcessesByName(GuiProcessName).ToList().ForEach(process =>
                {
                    Log($"Killing a GUI process: {process.ProcessName}");
                    try
                    {
                        process.Kill();
                    }
                    catch (Exception ex)
                    {
                        Log(ex.Message + " " + ex.StackTrace);
                    }
                });

            if (restartServiceProcess)
            {
                // Set back to true before the launch, so the new watcher keeps relaunching the
                // worker.
                _keepServiceProcessAlive = true;
                StartServiceProcess();
            }

            return success;
        }

        /// <summary>
        /// Opens, appends one timestamped line and closes the file on every call, all while holding
        /// LogLock.
        /// </summary>
        private static void Log(string s)
        {
            lock (LogLock)
            {
                using (var sw = new StreamWriter(UpdaterLogPath, append: true))
                    sw.WriteLine($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {s}");
            }
        }

        #region Service Extra

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private IContainer components = null;

        private void InitializeComponent()
        {
            this.ServiceName = "YedekDosya";
        }

        #endregion Service Extra
    }

    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[]
            {
                new WindowsService()
            };
            // Blocks while the service control manager drives OnStart and OnStop.
            ServiceBase.Run(ServicesToRun);
        }
    }
}
