/*
 * Supplies the default request options for communication API calls, adding this domain's settings
 * to the shared service message factory.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract;

namespace Sytetor.Backup.Desktop.Communication.Factory;

public class CommunicationMessageFactory : ServiceMessageFactory, ICommunicationMessageFactory
{
    public ApiRequestOptions CreateApiRequestOptions()
    {
        // Each call returns a new options object, so one request's settings can be changed without
        // touching others; defaults are unchunked wrapped content, two retries, published
        // exceptions and a 90-second timeout.
        return new ApiRequestOptions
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
