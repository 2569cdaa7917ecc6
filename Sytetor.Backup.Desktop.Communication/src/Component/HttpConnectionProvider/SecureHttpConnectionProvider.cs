/*
 * Variant of NativeHttpConnectionProvider that keeps its own TCP client, network stream and
 * BouncyCastle TlsClientProtocol fields and tears them down in Disconnect, which the inherited
 * Connect reaches through the virtual call before opening a new socket. PredisposeRequest changes
 * a request's address from https to http. CanReuseConnection, CleanupFailedConnection and
 * OpenTlsClientConnection hold the health checks, teardown and handshake steps for a TLS session.
 */
using System.Diagnostics.CodeAnalysis;
using System.Net.Security;
using System.Net.Sockets;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Communication.Component.ApiClient;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Tools;
using Org.BouncyCastle.Tls;
using Org.BouncyCastle.Tls.Crypto;

namespace Sytetor.Backup.Desktop.Communication.Component.HttpConnectionProvider;

/// <summary>
/// Provides an HTTP connection using BouncyCastle TLS (Secure Sockets Layer) netwokring on Windows 7 & 8.
/// By default, this class is only used for connection secure methods.
/// </summary>
/// <example>Ex.: This library is manily used due to Windows 7's SSL incompatibility.</example>
public class SecureHttpConnectionProvider : NativeHttpConnectionProvider, IHttpConnectionProvider
{
    /// <summary>
    /// Same five-minute cap as the base class, read by this class's own age check.
    /// </summary>
    private readonly TimeSpan _connectionLifetime = TimeSpan.FromMinutes(5);

    private TcpClient _tcpClient;
    private NetworkStream _tcpNetworkStream;
    private TlsClientProtocol _tlsClientProtocol;
    private string _lastConnectedHost;
    private int _lastConnectedPort;
    private DateTime _connectionEstablishedTime;

    /* Only log disconnect errors if they represent actual connection issues. */
    private static readonly bool LogDisconnectErrors = false;

    /// <summary>
    /// Because the class restates IHttpConnectionProvider, this public method replaces the
    /// interface's empty default for calls made through the interface.
    /// </summary>
    public void PredisposeRequest(ApiClientRequest apiClientRequest)
    {
        Uri.TryCreate(apiClientRequest.RequestUri?.AbsoluteUri.Replace("https", "http"), UriKind.Absolute, out var uri);
        apiClientRequest.RequestUri = uri;
    }

    /// <summary>
    /// Each close has its own try block so one failure does not stop the rest; TLS goes first, then
    /// the stream, then the socket, and all three fields end null.
    /// </summary>
    private void CleanupFailedConnection()
    {
        try
        {
            _tlsClientProtocol?.Close();
        }
        catch
        {
            /* Ignore cleanup errors */
        }

        try
        {
            _tcpNetworkStream?.Close();
            _tcpNetworkStream?.Dispose();
        }
        catch
        {
            /* Ignore cleanup errors */
        }

        try
        {
            _tcpClient?.Close();
            _tcpClient?.Dispose();
        }
        catch
        {
            /* Ignore cleanup errors */
        }

        _tlsClientProtocol = null;
        _tcpNetworkStream = null;
        _tcpClient = null;
    }

    private bool CanReuseConnection()
    {
        // A missing or closed TLS protocol fails first, which also keeps the later
        // _tlsClientProtocol.Stream access from hitting null.
        try
        {
            /* Check if the connection is still valid and healthy */
            if (_tlsClientProtocol?.IsClosed is true or null)
                return false;

            if (_tcpClient?.Connected is not true)
                return false;

            // Fails only when neither direction is available, treating a null stream as unable to
            // read or write.
            if (_tcpNetworkStream?.CanRead is not true && _tcpNetworkStream?.CanWrite is not true)
                return false;

            if (_tlsClientProtocol.Stream?.CanRead is not true && _tlsClientProtocol.Stream?.CanWrite is not true)
                return false;

            /* Check connection age */
            if (DateTime.UtcNow - _connectionEstablishedTime > _connectionLifetime)
                return false;

            /* Additional connection health checks */
            if (_tcpClient.Client != null)
            {
                /* Check socket state */
                if (_tcpClient.Client.Poll(0, SelectMode.SelectError))
                {
                    IRuntimeInfo.CentralLoggerS?.LogDebug("TCP connection has errors, creating new connection");
                    return false;
                }

                /* Check if connection is still readable (not closed by remote) */
                if (_tcpClient.Client.Poll(0, SelectMode.SelectRead) && _tcpClient.Client.Available == 0)
                {
                    // A socket that polls readable with no bytes available has received the peer's
                    // close.
                    IRuntimeInfo.CentralLoggerS?.LogDebug("TCP connection was closed by the remote end, creating new connection");
                    return false;
                }
            }

            return true;
        }
        catch (Exception exception)
        {
            // Any exception, such as from touching disposed objects, is logged at debug level and
            // treated as not reusable.
            IRuntimeInfo.CentralLoggerS?.LogDebug(exception, "Error checking connection reusability");
            return false;
        }
    }

    /// <summary>
    /// The TcpClient constructor connects the socket, then the TLS handshake runs with the given
    /// TlsClient on its stream before the protocol is returned.
    /// </summary>
    private static TlsClientProtocol OpenTlsClientConnection(string hostname, int port, TlsClient client)
    {
        var tcpClient = new TcpClient(hostname, port);
        var connectionStream = tcpClient.GetStream();

        var tlsClientProtocol = new TlsClientProtocol(connectionStream);
        tlsClientProtocol.Connect(client);

        return tlsClientProtocol;
    }

    /// <summary>
    /// Closes TLS, stream and socket in that order, each guarded separately; step errors are logged
    /// only if LogDisconnectErrors is set, and the finally block nulls all three fields whatever
    /// happened.
    /// </summary>
    public override bool Disconnect()
    {
        try
        {
            /* Close TLS connection first. */
            try
            {
                _tlsClientProtocol?.Close();
            }
            catch (Exception exception)
            {
                if (LogDisconnectErrors)
                    IRuntimeInfo.CentralLoggerS?.LogDebug(exception, "Error closing TLS protocol");
            }

            /* Close TCP connection. */
            try
            {
                _tcpNetworkStream?.Close();
                _tcpNetworkStream?.Dispose();
            }
            catch (Exception exception)
            {
                if (LogDisconnectErrors)
                    IRuntimeInfo.CentralLoggerS?.LogDebug(exception, "Error closing network stream");
            }

            try
            {
                _tcpClient?.Close();
                _tcpClient?.Dispose();
            }
            catch (Exception exception)
            {
                if (LogDisconnectErrors)
                    IRuntimeInfo.CentralLoggerS?.LogDebug(exception, "Error closing TCP client");
            }

            return true;
        }
        catch (Exception exception)
        {
            IRuntimeInfo.CentralLoggerS?.LogError(exception, "Error during disconnect");
            return false;
        }
        finally
        {
            /* Clear references. */
            _tlsClientProtocol = null;
            _tcpNetworkStream = null;
            _tcpClient = null;
        }
    }

    protected override IEnumerable<object> GetDisposableResources()
    {
        Disconnect();
        return new IDisposable[] { _tcpNetworkStream, _tcpClient };
    }

    /// <summary>
    /// Also clears the TLS protocol reference, which the base class does not hold.
    /// </summary>
    protected override void ReleaseReferencesToDisposableResources()
    {
        _tcpNetworkStream = null;
        _tcpClient = null;
        _tlsClientProtocol = null;
    }
}
