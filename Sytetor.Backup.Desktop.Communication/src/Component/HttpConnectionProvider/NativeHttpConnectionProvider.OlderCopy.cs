/*
 * Keeps one TCP connection and its network stream open across calls, creating a new connection
 * only when the current one can no longer be used. Connect hands out the stored stream, Disconnect
 * closes both objects, and the two overrides take part in the component disposal cycle by closing
 * the connection and then clearing the fields.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Tools;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.CompilerServices;

namespace Sytetor.Backup.Desktop.Communication.Component.HttpConnectionProvider;
public class NativeHttpConnectionProvider : ComponentBase, IHttpConnectionProvider
{
    #region Private Fields
    private NetworkStream? _tcpNetworkStream = default;
    private TcpClient? _tcpClient = default;
    #endregion

    public virtual Stream Connect([NotNull] Uri uri, TimeSpan timeout, bool readThrottled, bool writeThrottled)
    {
        // Reuse needs a connected client and a stream that can still read or write; otherwise any
        // previous client and stream are closed before a new connection is built.
        if ((_tcpClient?.Connected ?? false) && ((_tcpNetworkStream?.CanRead ?? false) || (_tcpNetworkStream?.CanWrite ?? false))) return _tcpNetworkStream!;
        else Disconnect();
        // The TcpClient host and port constructor opens the connection immediately, so a failed
        // connect throws here before any buffer or timeout setting below.
        _tcpClient = new TcpClient(uri.Host, uri.Port)
        {
            SendTimeout = (int)timeout.TotalMilliseconds,
            ReceiveTimeout = (int)timeout.TotalMilliseconds
        };
        // Buffer sizes change only when throttling is asked for; otherwise the socket keeps its
        // default sizes.
        if (writeThrottled)
        {
            _tcpClient.SendBufferSize = StaticContext.DefaultStreamSendBufferSize;
            _tcpClient.Client.SendBufferSize = _tcpClient.SendBufferSize!;
        }
        if (readThrottled)
        {
            _tcpClient.ReceiveBufferSize = StaticContext.DefaultStreamReceiveBufferSize;
            _tcpClient.Client.ReceiveBufferSize = _tcpClient.ReceiveBufferSize;
        }
        // The same millisecond timeout goes on the client, its socket and the stream; for example,
        // a 30 second TimeSpan becomes 30000 on each.
        _tcpClient.Client.SendTimeout = (int)timeout.TotalMilliseconds;
        _tcpClient.Client.ReceiveTimeout = (int)timeout.TotalMilliseconds;
        _tcpNetworkStream = _tcpClient.GetStream();
        _tcpNetworkStream.ReadTimeout = (int)timeout.TotalMilliseconds;
        _tcpNetworkStream.WriteTimeout = (int)timeout.TotalMilliseconds;
        return _tcpNetworkStream;
    }

    public virtual bool Disconnect()
    {
        // Null-conditional calls let Disconnect run before any Connect, and it reports true
        // whatever it had to close.
        _tcpNetworkStream?.Close();
        _tcpNetworkStream?.Dispose();
        _tcpClient?.Close();
        _tcpClient?.Dispose();
        return true;
    }

    #region Overrides
    protected override IEnumerable<object?> GetDisposableResources()
    {
        // The connection is closed first, and the same two objects are then returned to the base
        // class.
        Disconnect();
        return new IDisposable?[]
        {
            _tcpNetworkStream,
            _tcpClient
        };
    }

    /// <summary>
    /// Clearing both fields means a later Connect starts from no client at all.
    /// </summary>
    protected override void ReleaseReferencesToDisposableResources()
    {
        _tcpNetworkStream = default;
        _tcpClient = default;
    }
    #endregion
}
