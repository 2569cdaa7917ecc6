/*
 * Declares an upload component that is started once per UploadTask. The caller supplies hooks for
 * handling exceptions (returning an ActivityDirective), saving the task and saving a cloud file by
 * a long key. The caller also sets a logger and a compression algorithm.
 */
using Microsoft.Extensions.Logging;

using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Tools;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Components.Upload;

public interface IFileUploader : IComponent
{
    Func<Exception, Task<ActivityDirective>> UploadExceptionHandlerAsync { get; set; }
    Func<UploadTask, Task<UploadTask>> UploadTaskSaveHandler { get; set; }
    Func<long, Task<bool>> CloudFileSaveHandler { get; set; }
    ILogger Logger { get; set; }
    CompressionAlgorithm CompressionAlgorithm { get; set; }

    Task StartNewAsync(UploadTask uploadTask, CancellationToken ct = default);
}
