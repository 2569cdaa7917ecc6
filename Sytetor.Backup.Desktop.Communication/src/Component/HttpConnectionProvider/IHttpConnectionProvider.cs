/*
 * Contract for a reusable connection that returns a raw stream for a URI, can be closed on demand,
 * and may adjust a request beforehand.
 */
using System.Diagnostics.CodeAnalysis;
using Sytetor.Backup.Desktop.Communication.Component.ApiClient;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;

namespace Sytetor.Backup.Desktop.Communication.Component.HttpConnectionProvider;

public interface IHttpConnectionProvider : IComponent
{
    /// <summary>
    /// Uses one timeout for both connecting and I/O by passing it twice to the five-argument
    /// overload.
    /// </summary>
    public Stream Connect([NotNull] Uri uri, TimeSpan timeout, bool readThrottled, bool writeThrottled)
        => Connect(uri, timeout, timeout, readThrottled, writeThrottled);

    Stream Connect([NotNull] Uri uri, TimeSpan connectTimeout, TimeSpan ioTimeout, bool readThrottled, bool writeThrottled);

    bool Disconnect();

    public void PredisposeRequest(ApiClientRequest apiClientRequest)
    {
    }
}
