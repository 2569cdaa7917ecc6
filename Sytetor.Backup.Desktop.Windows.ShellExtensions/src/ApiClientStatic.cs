using System;
using System.Diagnostics;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using RestSharp;

namespace Sytetor.Backup.Desktop.Windows.ShellExtensions
{
    public static class ApiClientStatic
    {
        private static readonly object LogLock = new object();

        public static bool IsAgentAccessible()
        {
            try
            {
                var ipGlobalProperties = IPGlobalProperties.GetIPGlobalProperties();
                var tcpConnections = ipGlobalProperties.GetActiveTcpListeners();
                var tcpInfo = tcpConnections.FirstOrDefault(endPoint => endPoint.Address.MapToIPv4().ToString() == "127.0.0.1" && endPoint.Port == 6799);
                return tcpInfo != null;
            }
            catch (Exception e)
            {
                Log($"{e}");
                return false;
            }
        }

	    /// <summary>
	    /// Uses the same listener check as a gate before the slower REST call, then times that call
	    /// for the log.
	    /// </summary>
	    public static async Task<bool> IsAgentAccessibleAsync()
        {
            try
            {
                var ipGlobalProperties = IPGlobalProperties.GetIPGlobalProperties();
                var tcpConnections = ipGlobalProperties.GetActiveTcpListeners();
                var isListening = tcpConnections.Any(endPoint => endPoint.Address.MapToIPv4().ToString() == "127.0.0.1" && endPoint.Port == 6799);
                if (!isListening)
                    return false;

                var stopWatch = new Stopwatch();
                stopWatch.Start();
                var apiClient
                    = new RestClient("http://localhost:6799/api/");
                ApplicationStatusDto applicationStatusDto = await apiClient.GetAsync<ApplicationStatusDto>(new RestRequest("application/status/"));
                stopWatch.Stop();
                Log($"Detection of agent's status by REST call is completed in {stopWatch.Elapsed}, meaning {stopWatch.ElapsedMilliseconds} milliseconds");
                // Accepts status codes 11 through 16 only; for example 14 returns true, while 10
                // or 17 return false. A null response throws on the property access and lands in
                // the catch, which also yields false.
                return applicationStatusDto.StatusCode > 10 && applicationStatusDto.StatusCode < 17;
            }
            catch (Exception e)
            {
                Log($"{e}");
                return false;
            }
        }

        public static async Task<FilesystemEntryInstantSyncStatus> GetInstantSyncStatusAsync(string filesystemEntryPath)
        {
            try
            {
                var apiClient
                    = new RestClient("http://localhost:6799/api/");
                // Uri.EscapeDataString keeps the path a single query value, so C:\a b is sent as
                // C%3A%5Ca%20b. A null path is sent as an empty entryPath.
                FilesystemEntryInstantSyncStatus filesystemEntryInstantSyncStatus
                    = await apiClient.GetAsync<FilesystemEntryInstantSyncStatus>(
                    new RestRequest($"application/instantstatus?entryPath={Uri.EscapeDataString(filesystemEntryPath ?? string.Empty)}"));

                return filesystemEntryInstantSyncStatus;
            }
            catch (Exception exception)
            {
                Log($"{exception}");
                // NotMonitored maps to a null overlay icon in
                // SytetorFilesystemEntryIconOverlayBase, so a failed call ends with no overlay
                // drawn.
                return FilesystemEntryInstantSyncStatus.NotMonitored;
            }
        }

        /// <summary>
        /// Runs an executable without the shell, which redirecting its streams requires.
        /// </summary>
        private static void ExecuteProcessS(string executablePath, string arguments)
        {
            using (var proc = new Process())
            {
                proc.StartInfo.UseShellExecute = false;
                proc.StartInfo.RedirectStandardInput = true;
                proc.StartInfo.RedirectStandardOutput = true;
                proc.StartInfo.RedirectStandardError = true;
                proc.StartInfo.FileName = executablePath;
                proc.StartInfo.Arguments = arguments;
                proc.OutputDataReceived += (sender, args) =>
                {
                    Log(args.Data);
                };
                proc.ErrorDataReceived += (sender, args) =>
                {
                    Log(args.Data);
                };
                proc.Start();
                // Reading standard output to the end before WaitForExit keeps the child from
                // blocking on a full output pipe.
                Log(proc.StandardOutput.ReadToEnd());
                proc.WaitForExit();
            }
        }
        private static void Log(string logContent)
        {
        }
    }
}
