/*
 * Builds service-level request and response messages on top of the activity and generic message
 * factories it extends. Requests carry a requester and optional typed data. Responses carry a
 * responder, data, an optional exception and the message they answer.
 */
using System.Text.Json;
using Sytetor.Backup.Desktop.Interoperability.Base.Context;
using Sytetor.Backup.Desktop.Interoperability.Base.ExceptionHandling;
using Sytetor.Backup.Desktop.Interoperability.Base.Factory;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Activity;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Behavior;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Message;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Model;

namespace Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;

public interface IServiceMessageFactory : IActivityMessageFactory, IMessageFactory
{
    public IServiceRequest CreateServiceRequest(object requester, CancellationToken cancellationToken = default);

    public IServiceRequest<TRequestData> CreateServiceRequest<TRequestData>(
        object requester,
        TRequestData requestData,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// This is the fullest request overload: the caller sets the topic and the behavioral flags
    /// that the shorter overloads leave out.
    /// </summary>
    public IServiceRequest<TRequestData> CreateServiceRequest<TRequestData>(
        object requester,
        TRequestData requestData,
        string topic,
        BehavioralCharacteristics requestCharacteristics,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Packages the item, the hard delete flag, the cloud delete flag and the reason into a
    /// DeleteRequestData. Unlike the other request creators, it takes no cancellation token.
    /// </summary>
    public IServiceRequest<DeleteRequestData<TItem>> CreateDeleteRequest<TItem>(
        object requester,
        TItem item,
        bool hardDelete,
        bool deleteCloudItem,
        string reason);
    
    public IServiceResponse<TResponseData> CreateServiceResponse<TResponseData>(
        object responder, 
        TResponseData responseData,
        Exception exception = null,
        Enum topicKey = default,
        IMessage replyFor = default);
}
