/*
 * Combines the service, activity and general message factory contracts into one communication
 * factory that also builds ApiRequestOptions without arguments.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.Factory;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Activity;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Factory;

public interface ICommunicationMessageFactory
    : IServiceMessageFactory,
        IActivityMessageFactory,
        IMessageFactory
{
    /// <summary>
    /// Creates api request options
    /// </summary>
    ApiRequestOptions CreateApiRequestOptions();
}
