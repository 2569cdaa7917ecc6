// Stand-in for wyDay.Controls.AutomaticUpdaterBackend, which no package registry serves here.
// Only the members that the updater service uses. It checks a local folder, named by the
// appSetting "AutomaticUpdaterFolder", for a newer version: a version.txt there that is above the
// program's version (version.txt beside the program, else the entry assembly's version). It downloads
// nothing: the folder's files count as downloaded, and InstallNow copies them over the program's
// folder. The steps are reported through UpdateStepOn, ReadyToBeInstalled and, on the next start,
// UpdateSuccessful. The last check date is kept in "AutomaticUpdater-GUID.txt" beside the program.
using System.Configuration;
using System.Globalization;
using System.Reflection;

namespace wyDay.Controls
{
    public enum UpdateType { Automatic }

    public enum UpdateStepOn { Nothing, Checking, UpdateDownloaded }

    public class SuccessArgs : EventArgs
    {
        public string Version { get; set; }
    }

    public delegate void SuccessHandler(object sender, SuccessArgs e);

    public class AutomaticUpdaterBackend
    {
        public string GUID { get; set; }
        public UpdateType UpdateType { get; set; }
        public string ServiceName { get; set; }

        public event EventHandler ReadyToBeInstalled;
        public event SuccessHandler UpdateSuccessful;

        public bool ClosingForInstall { get; private set; }
        public DateTime LastCheckDate { get; private set; }
        public UpdateStepOn UpdateStepOn { get; private set; }

        private string _programFolder;
        private string _updateFolder;
        private string _statePath;
        private string _installedVersion;

        public void Initialize()
        {
            _programFolder = AppDomain.CurrentDomain.BaseDirectory;
            _updateFolder = ConfigurationManager.AppSettings["AutomaticUpdaterFolder"];
            _statePath = Path.Combine(_programFolder, "AutomaticUpdater-" + GUID + ".txt");

            // Line 1: last check date; line 2: a version installed and not yet reported.
            if (File.Exists(_statePath))
            {
                var lines = File.ReadAllLines(_statePath);
                LastCheckDate = DateTime.Parse(lines[0], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
                _installedVersion = lines.Length > 1 && lines[1].Length > 0 ? lines[1] : null;
            }
        }

        public void AppLoaded()
        {
            if (_installedVersion == null)
                return;

            var version = _installedVersion;
            _installedVersion = null;
            SaveState();
            UpdateSuccessful?.Invoke(this, new SuccessArgs { Version = version });
        }

        public void ForceCheckForUpdate()
        {
            UpdateStepOn = UpdateStepOn.Checking;
            LastCheckDate = DateTime.Now;
            SaveState();

            var offered = ReadVersion(_updateFolder);
            var current = ReadVersion(_programFolder) ?? Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(0, 0);
            if (offered == null || offered <= current)
            {
                UpdateStepOn = UpdateStepOn.Nothing;
                return;
            }

            UpdateStepOn = UpdateStepOn.UpdateDownloaded;
            ReadyToBeInstalled?.Invoke(this, EventArgs.Empty);
        }

        public void InstallNow()
        {
            if (UpdateStepOn != UpdateStepOn.UpdateDownloaded)
                return;

            ClosingForInstall = true;
            foreach (var file in Directory.GetFiles(_updateFolder))
                File.Copy(file, Path.Combine(_programFolder, Path.GetFileName(file)), overwrite: true);

            _installedVersion = ReadVersion(_programFolder).ToString();
            UpdateStepOn = UpdateStepOn.Nothing;
            SaveState();
        }

        private static Version ReadVersion(string folder)
        {
            var path = string.IsNullOrEmpty(folder) ? null : Path.Combine(folder, "version.txt");
            return path != null && File.Exists(path) ? new Version(File.ReadAllText(path).Trim()) : null;
        }

        private void SaveState()
        {
            File.WriteAllLines(_statePath, new[] { LastCheckDate.ToString("o", CultureInfo.InvariantCulture), _installedVersion ?? "" });
        }
    }
}
