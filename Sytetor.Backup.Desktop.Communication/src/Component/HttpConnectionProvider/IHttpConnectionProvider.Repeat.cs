/*
 * Declares the contract for a component that opens and closes a raw stream to an HTTP endpoint,
 * with an optional hook that runs before an API request.
 */
using Sytetor.Backup.Desktop.Communication.Component.ApiClient;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;

namespace Sytetor.Backup.Desktop.Communication.Component.HttpConnectionProvider;

public interface IHttpConnectionProvider : IComponent
{
    Stream Connect([NotNull] Uri uri, TimeSpan timeout, bool readThrottled, bool writeThrottled);

    bool Disconnect();

    /// <summary>
    /// The default body does nothing, so implementers only override it when they must prepare
    /// something per request.
    /// </summary>
    void PredisposeRequest(ApiClientRequest apiClientRequest)
    {

    }
}
