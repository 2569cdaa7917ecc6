/*
 * Hands out a plain TCP stream to a URI's host and port, keeping one connection per instance and
 * reusing it while it passes the health checks and is under five minutes old. Otherwise Connect
 * calls the virtual Disconnect and opens a fresh TcpClient with the given I/O timeouts and, when
 * throttled, fixed buffer sizes.
 */
using System.Diagnostics.CodeAnalysis;
using System.Net.Sockets;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component.Tools;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Tools;

namespace Sytetor.Backup.Desktop.Communication.Component.HttpConnectionProvider;

/// <summary>
/// Provides an HTTP connection using System.Net native networking.
/// By default, this class is used for all connection secure methods.
/// </summary>
public class NativeHttpConnectionProvider : ComponentBase, IHttpConnectionProvider
{
    /// <summary>
    /// Example: a connection opened six minutes ago fails the age check and is replaced.
    /// </summary>
    private readonly TimeSpan _connectionLifetime = TimeSpan.FromMinutes(5);

    private NetworkStream _tcpNetworkStream;
    private TcpClient _tcpClient;
    private DateTime _connectionEstablishedTime;

    public virtual Stream Connect([NotNull] Uri uri, TimeSpan connectTimeout, TimeSpan ioTimeout, bool readThrottled, bool writeThrottled)
    {
        // A reused stream is returned as is, so the uri, timeouts and throttling flags of this
        // call are not applied to it.
        if (CanReuseConnection())
            return _tcpNetworkStream;

        // Disconnect is virtual, so a subclass's override runs here.
        Disconnect();

        _tcpClient = new TcpClient(uri.Host, uri.Port);

        // Timeouts are whole milliseconds: a 30-second ioTimeout becomes 30000.
        _tcpClient.SendTimeout    = (int)ioTimeout.TotalMilliseconds;
        _tcpClient.ReceiveTimeout = (int)ioTimeout.TotalMilliseconds;

        if (writeThrottled)
        {
            // Throttled directions get the shared buffer sizes from StaticContext; unthrottled
            // ones keep the system defaults.
            _tcpClient.SendBufferSize = StaticContext.DefaultStreamSendBufferSize;
            _tcpClient.Client.SendBufferSize = _tcpClient.SendBufferSize;
        }

        if (readThrottled)
        {
            _tcpClient.ReceiveBufferSize = StaticContext.DefaultStreamReceiveBufferSize;
            _tcpClient.Client.ReceiveBufferSize = _tcpClient.ReceiveBufferSize;
        }

        _tcpClient.Client.SendTimeout     = (int)ioTimeout.TotalMilliseconds;
        _tcpClient.Client.ReceiveTimeout  = (int)ioTimeout.TotalMilliseconds;

        _tcpNetworkStream = _tcpClient.GetStream();
        _tcpNetworkStream.ReadTimeout  = (int)ioTimeout.TotalMilliseconds;
        _tcpNetworkStream.WriteTimeout = (int)ioTimeout.TotalMilliseconds;

        _connectionEstablishedTime = DateTime.UtcNow;
        return _tcpNetworkStream;
    }

    private bool CanReuseConnection()
    {
        try
        {
            /* Check if the connection is still valid and healthy */
            if (_tcpClient == null || !_tcpClient.Connected)
                return false;

            // && binds tighter than ||, so the stream fails only when it is null or can neither
            // read nor write.
            if (_tcpNetworkStream == null || !_tcpNetworkStream.CanRead && !_tcpNetworkStream.CanWrite)
                return false;

            /* Check connection age */
            if (DateTime.UtcNow - _connectionEstablishedTime > _connectionLifetime)
                return false;

            /* Additional connection health checks */
            if (_tcpClient.Client != null)
            {
                /* Check socket state */
                if (_tcpClient.Client.Poll(0, SelectMode.SelectError))
                    return false;

                /* Check if connection is still readable (not closed by remote) */
                if (_tcpClient.Client.Poll(0, SelectMode.SelectRead) && _tcpClient.Client.Available == 0)
                    return false;
            }

            return true;
        }
        catch
        {
            // Any exception in the checks, such as one from an already disposed socket, makes
            // Connect open a new connection.
            return false;
        }
    }

    /// <summary>
    /// Closes the stream before the client and returns true whenever it completes; the fields still
    /// point at the closed objects afterwards.
    /// </summary>
    public virtual bool Disconnect()
    {
        /* Close connections gracefully */
        _tcpNetworkStream?.Close();
        _tcpNetworkStream?.Dispose();
        _tcpClient?.Close();
        _tcpClient?.Dispose();
        return true;
    }

    /// <summary>
    /// Closes the connection, then returns the closed stream and client as the resources to
    /// dispose.
    /// </summary>
    protected override IEnumerable<object> GetDisposableResources()
    {
        Disconnect();
        return new IDisposable[] { _tcpNetworkStream, _tcpClient };
    }

    protected override void ReleaseReferencesToDisposableResources()
    {
        _tcpNetworkStream = null;
        _tcpClient = null;
    }
}
