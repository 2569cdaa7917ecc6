/*
 * Adds API request defaults to the shared service message factory for the communication module.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract;
using System;

namespace Sytetor.Backup.Desktop.Communication.Factory;

public class CommunicationMessageFactory : ServiceMessageFactory, ICommunicationMessageFactory
{
    public ApiRequestOptions CreateApiRequestOptions()
    {
        // Each call returns a new options object, so callers can change it freely. Defaults: no
        // chunked content, wrapped data, no data from failed responses, exceptions published and
        // not handled externally, two retries, and a 90 second timeout.
        return new ApiRequestOptions()
        {
            SendContentChunked = false,
            UseDataWrapper = true,
            AllowDataFromFailedResponses = false,
            ExceptionsHandledExternally = false,
            NumberOfRetries = 2,
            PublishExceptions = true,
            RequestTimeout = TimeSpan.FromSeconds(90)
        };
    }
}
