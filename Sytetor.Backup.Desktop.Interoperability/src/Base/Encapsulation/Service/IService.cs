using Sytetor.Backup.Desktop.Interoperability.Base.Context;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;

namespace Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;

/// <summary>
/// The lifecycle calls are wrapped in request and response messages, so a failure comes back as a
/// response that carries an exception.
/// </summary>
public interface IService<out TContext> : IComponent<TContext>
    where TContext : IContext
{
    /// <summary>
    /// Starts the service.
    /// </summary>
    /// <param name="request">The request details</param>
    /// <returns></returns>
    public Task<IServiceResponse<bool>> StartAsync(IServiceRequest request);

    /// <summary>
    /// Stops the service.
    /// </summary>
    /// <param name="request">The request details</param>
    /// <returns></returns>
    public Task<IServiceResponse<bool>> StopAsync(IServiceRequest request);
    
    /// <summary>
    /// Pauses the service.
    /// </summary>
    /// <param name="request">The request details</param>
    /// <returns></returns>
    public Task<IServiceResponse<bool>> PauseAsync(IServiceRequest request);

    /// <summary>
    /// Resumes the service.
    /// </summary>
    /// <param name="request">The request details</param>
    /// <returns></returns>
    public Task<IServiceResponse<bool>> ResumeAsync(IServiceRequest request);
}
