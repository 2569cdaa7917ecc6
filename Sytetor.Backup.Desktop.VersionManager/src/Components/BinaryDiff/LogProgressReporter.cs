using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.Models;
using Octodiff.Diagnostics;
using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;

namespace Sytetor.Backup.Desktop.VersionManager.Components.BinaryDiff;

/// <summary>
/// Represents a progress reporter that uses logging.
/// </summary>
public class LogProgressReporter : IProgressReporter
{
    private readonly File _file;
    private readonly VersionType _versionType;
    private string? _currentOperation;
    private int _progressPercentage;

    /// <summary>
    /// Initializes a new instance of the <see cref="LogProgressReporter"/> class.
    /// </summary>
    /// <param name="file"></param>
    /// <param name="versionType"></param>
    public LogProgressReporter(File file, VersionType versionType)
    {
        _file = file;
        _versionType = versionType;
    }

    /// <summary>
    /// Reports progress of the operation.
    /// </summary>
    /// <param name="operation"></param>
    /// <param name="currentPosition"></param>
    /// <param name="total"></param>
    public void ReportProgress(string operation, long currentPosition, long total)
    {
        // Rounds to the nearest whole percent. For example, 455 of 1000 gives 45.5 + 0.5 = 46.
        var percentage = (int)((double)currentPosition / total * 100 + 0.5);
        if (_currentOperation != operation)
        {
            // -1 never equals a computed percentage, so the first multiple of ten reached in a new
            // operation is always logged.
            _progressPercentage = -1;
            _currentOperation = operation;
        }

        // Logs only at multiples of ten, and once per percentage while the operation stays the
        // same, so 0, 10 ... 100 each appear at most once.
        if (_progressPercentage == percentage ||
            percentage % 10 != 0)
        {
            return;
        }
    
        _progressPercentage = percentage;
        
        // Nothing is logged when no central logger is set.
        IRuntimeInfo.CentralLoggerS?.LogDebug("'{fileName}' {versionType} > {operation} : {num}%", _file.Name, _versionType, operation.ToLowerInvariant(), percentage);
    }
}
