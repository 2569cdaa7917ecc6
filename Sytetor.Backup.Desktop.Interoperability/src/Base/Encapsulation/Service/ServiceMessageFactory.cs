/*
 * Builds the request and response messages that services exchange, stamping each with a fresh Guid
 * and the local DateTime.Now. The shorter request overloads forward to the full ones with an empty
 * topic and the Execute behavior, and CreateDeleteRequest packs its delete options into a payload
 * sent through the generic path. Responses always get an empty topic and the Reply behavior, and
 * their success flag follows from whether an exception was supplied.
 */
using System;
using System.Threading;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Activity;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Behavior;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Message;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Model;

namespace Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;

public class ServiceMessageFactory : ActivityMessageFactory, IServiceMessageFactory
{
    /// <summary>
    ///     Creates a new request
    /// </summary>
    public IServiceRequest CreateServiceRequest(object requester,
        CancellationToken cancellationToken = default)
    {
        // Forwards with an empty topic and Execute, so callers that only need a requester and
        // token get the same defaults as the full overload.
        return CreateServiceRequest(requester, string.Empty
            , BehavioralCharacteristics.Execute, cancellationToken);
    }
    
    /// <summary>
    ///     Creates a new request
    /// </summary>
    /// <param name="requester">The activity source.</param>
    /// <param name="topic">The request topic.</param>
    /// <param name="requestCharacteristics">The request behavior.</param>
    public IServiceRequest CreateServiceRequest(object requester, string topic,
        BehavioralCharacteristics requestCharacteristics =
            BehavioralCharacteristics.Execute, CancellationToken cancellationToken = default)
    {
        // A fresh Guid per call keeps two requests from the same requester distinct; the token is
        // stored as given, so a default token means the request cannot be cancelled.
        return new ServiceRequest
        {
            Id = Guid.NewGuid(),
            Date = DateTime.Now,
            Type = MessageType.Request,
            Source = requester,
            Topic = topic,
            Characteristics = requestCharacteristics,
            CancellationToken = cancellationToken
        };
    }

    /// <summary>
    ///     Creates a new request with payload
    /// </summary>
    public IServiceRequest<TRequestData> CreateServiceRequest<TRequestData>(object requester,
        TRequestData requestData, CancellationToken cancellationToken = default)
    {
        return CreateServiceRequest<TRequestData>(requester, requestData
            , string.Empty, BehavioralCharacteristics.Execute, cancellationToken);
    }
    

    /// <summary>
    ///     Creates a new request with payload
    /// </summary>
    /// <param name="requester">The activity source.</param>
    /// <param name="requestData">The request payload.</param>
    /// <param name="topic">The request topic.</param>
    /// <param name="requestCharacteristics">The request behavior.</param>
    public IServiceRequest<TRequestData> CreateServiceRequest<TRequestData>(object requester, TRequestData requestData, string topic
        , BehavioralCharacteristics requestCharacteristics = BehavioralCharacteristics.Execute,
        CancellationToken cancellationToken = default)
    {
        // Same fields as the non-generic request, plus Data carrying the payload unchanged.
        return new ServiceRequest<TRequestData>
        {
            Id = Guid.NewGuid(), Date = DateTime.Now, Type = MessageType.Request,
            Source = requester, Topic = topic, Data = requestData,
            Characteristics = requestCharacteristics, CancellationToken = cancellationToken
        };
    }

    public IServiceRequest<DeleteRequestData<TItem>> CreateDeleteRequest<TItem>(
        object requester, TItem item, bool hardDelete, bool deleteCloudItem, string reason)
    {
        // No topic or token is passed, so the request gets an empty topic, Execute behavior and a
        // default token.
        var request = CreateServiceRequest(requester
            , new DeleteRequestData<TItem>
            {
                Item = item,
                HardDelete = hardDelete,
                DeleteCloudItem = deleteCloudItem,
                Reason = reason
            });

        return request;
    }

    public IServiceResponse<TResponseData> CreateServiceResponse<TResponseData>(object responder
        , TResponseData? responseData, Exception? exception = null, System.Enum? topicKey = null
        , IMessage? replyFor = null)
    {
        // IsSuccessful is true exactly when exception is null: ServiceBase's catch path passes the
        // caught exception with its fallback value, yielding IsSuccessful false and Data set to
        // that fallback, such as false for StartAsync.
        return new ServiceResponse<TResponseData>
        {
            Id = Guid.NewGuid(), Date = DateTime.Now, Type = MessageType.Response,
            Source = responder, Topic = string.Empty,
            Characteristics = BehavioralCharacteristics.Reply, Exception = exception,
            IsSuccessful = exception == null, ReplyFor = replyFor, Data = responseData
        };
    }
}
