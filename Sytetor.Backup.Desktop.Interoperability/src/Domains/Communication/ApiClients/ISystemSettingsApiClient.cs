/*
 * Declares a client that reads, creates and updates the system settings, each call returning a
 * nullable SystemSettings.
 */
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;

public interface ISystemSettingsApiClient : IServiceClient, IComponent<ICommunicationContext>
{
    /// <summary>
    /// Callers must handle a null result rather than a settings object.
    /// </summary>
    Task<SystemSettings?> GetSystemSettingsAsync();

    Task<SystemSettings?> CreateSystemSettingsAsync(SystemSettings systemSettings);

    Task<SystemSettings?> UpdateSystemSettingsAsync(SystemSettings systemSettings);
}
