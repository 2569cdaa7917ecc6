/*
 * Declares a logging service over the common context. It applies LoggingSettings and writes test
 * log entries, and each call returns an IServiceResponse of bool.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Logging.Model;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Logging.Service;

public interface ILoggingService : IService<ICommonContext>, IDisposable
{
    Task<IServiceResponse<bool>> ApplySettingsAsync(IServiceRequest<LoggingSettings> request);
    Task<IServiceResponse<bool>> WriteTestLogsAsync(IServiceRequest request);
}
