/*
 * Opens and keeps one TLS connection over TCP using BouncyCastle's TLS client rather than the
 * platform's TLS stack, and hands back the decrypted stream. Connect reuses the held connection
 * when the host, the effective port, several liveness checks and a five-minute lifetime allow it.
 * Otherwise it closes the connection through Disconnect, opens a new socket and runs the handshake
 * with CustomTlsClient on a worker task under a 30-second limit. CustomTlsClient supplies SNI,
 * cipher suites and protocol versions, and CustomTlsAuthentication checks the server certificate's
 * dates, host name and chain. The three connection fields belong together, so one provider
 * instance holds at most one connection at a time.
 */
using Sytetor.Backup.Desktop.Communication.Component.ApiClient;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Tools;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Tls;
using Org.BouncyCastle.Tls.Crypto;
using Org.BouncyCastle.Tls.Crypto.Impl.BC;
using Org.BouncyCastle.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using CertificateRequest = Org.BouncyCastle.Tls.CertificateRequest;

namespace Sytetor.Backup.Desktop.Communication.Component.HttpConnectionProvider;

/// <summary>
/// Replaces the base provider's connection with a BouncyCastle TLS session, while the base class's
/// disposal flow calls GetDisposableResources and ReleaseReferencesToDisposableResources.
/// </summary>
public class SecureHttpConnectionProvider : NativeHttpConnectionProvider
{
    // Connection properties
    private readonly TimeSpan _connectionLifetime = TimeSpan.FromMinutes(5); // Configurable connection lifetime
    
    /// <summary>
    /// Connection state shared by Connect, CanReuseConnection and Disconnect; Disconnect sets the
    /// three objects back to null together.
    /// </summary>
    private TcpClient _tcpClient;
    private NetworkStream _tcpNetworkStream;
    private TlsClientProtocol _tlsClientProtocol;
    /// <summary>
    /// Host and mapped port of the last successful handshake, compared case-insensitively and by
    /// value on the next Connect.
    /// </summary>
    private string _lastConnectedHost;
    private int _lastConnectedPort;
    /// <summary>
    /// UTC time of the last successful handshake, measured against _connectionLifetime to retire
    /// connections older than five minutes.
    /// </summary>
    private DateTime _connectionEstablishedTime;
    #region overrides

    /// <summary>
    /// Rewrites the request URI from https to http in place, which is why Connect later maps the
    /// http default port 80 to 443.
    /// </summary>
    public void PredisposeRequest(ApiClientRequest apiClientRequest)
    {
        Uri.TryCreate(apiClientRequest.RequestUri?.AbsoluteUri.Replace("https","http"), UriKind.Absolute, out var uri);
        // Overwrites the request's URI even when TryCreate failed, leaving it null in that case.
        apiClientRequest.RequestUri=uri;
    }


    #region IHttpConnectionProvider Members

    /// <summary>
    /// Returns a stream that encrypts writes and decrypts reads. It throws TimeoutException when
    /// the TCP connect or the TLS handshake runs out of time, and IOException for any other connect
    /// or handshake failure.
    /// </summary>
    public override Stream Connect([System.Diagnostics.CodeAnalysis.NotNull] Uri uri, TimeSpan timeout, bool readThrottled, bool writeThrottled)
    {
        // Check if we can reuse existing connection
        if (CanReuseConnection()
            && string.Equals(_lastConnectedHost, uri.Host, StringComparison.OrdinalIgnoreCase)
            && _lastConnectedPort == ((uri.Port == 0 || uri.Port == 80) ? 443 : uri.Port))
        {
            // Hands back the same TLS stream as the earlier call, so the caller continues on the
            // existing session without a new handshake.
            return _tlsClientProtocol.Stream;
        }

        // Close existing connection if it cannot be reused
        Disconnect();

        var port = (uri.Port == 0 || uri.Port == 80) ? 443 : uri.Port;
        
        try
        {
            // Create TCP connection with optimized settings
            _tcpClient = new TcpClient();
            // Setting NoDelay on both TcpClient and its Socket makes the setting independent of
            // which object the runtime applies it from.
            _tcpClient.NoDelay = true; // Disable Nagle's algorithm for lower latency
            _tcpClient.Client.NoDelay = true;
            
            // Enhanced timeout settings for robust network testing
            _tcpClient.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
            // These socket timeouts are in milliseconds, so a timeout of 2.5 s becomes 2500; they
            // are set again after the stream is created.
            _tcpClient.Client.SendTimeout = (int)timeout.TotalMilliseconds;
            _tcpClient.Client.ReceiveTimeout = (int)timeout.TotalMilliseconds;
            
            // Connect with more robust timeout and error handling
            var connectTask = _tcpClient.ConnectAsync(uri.Host, port);
            // The connect itself is not cancelled when Wait gives up; only this method stops
            // waiting and throws.
            if (!connectTask.Wait(timeout))
            {
                throw new TimeoutException($"TCP connection timed out after {timeout.TotalSeconds} seconds to {uri.Host}:{port}");
            }
            
            // A completed task with a socket that is not connected is reported as IOException
            // rather than returned.
            if (!_tcpClient.Connected)
            {
                // A faulted connect makes Wait throw AggregateException, which the filter below
                // wraps, so callers see only TimeoutException or IOException.
                throw new IOException($"Failed to establish TCP connection to {uri.Host}:{port}");
            }
        }
        catch (Exception ex) when (!(ex is TimeoutException || ex is IOException))
        {
            // Wrap unexpected exceptions in IOException for consistency
            throw new IOException($"Failed to connect to {uri.Host}:{port}", ex);
        }

        // Set up network stream with optimized buffers
        _tcpNetworkStream = _tcpClient.GetStream();
        
        // Configure socket timeouts for both send and receive operations
        _tcpClient.SendTimeout = (int)timeout.TotalMilliseconds;
        // Timeouts are set on the TcpClient wrapper here and on its Socket below; both refer to
        // the same socket options.
        _tcpClient.ReceiveTimeout = (int)timeout.TotalMilliseconds;
        
        // Optimize send buffer size for upload scenarios
        if (writeThrottled)
        {
            // Send buffer size changes only for write-throttled connections; otherwise the
            // operating-system default stays.
            _tcpClient.SendBufferSize = StaticContext.DefaultStreamSendBufferSize;
            _tcpClient.Client.SendBufferSize = _tcpClient.SendBufferSize;
        }
        
        // Optimize receive buffer size for download scenarios
        if (readThrottled)
        {
            // Receive buffer size likewise changes only when readThrottled is set.
            _tcpClient.ReceiveBufferSize = StaticContext.DefaultStreamReceiveBufferSize;
            _tcpClient.Client.ReceiveBufferSize = _tcpClient.ReceiveBufferSize;
        }
        
        // Set reasonable timeouts for robust network testing
        _tcpClient.Client.SendTimeout = (int)timeout.TotalMilliseconds;
        _tcpClient.Client.ReceiveTimeout = (int)timeout.TotalMilliseconds;
        
        // Apply timeouts to stream operations
        _tcpNetworkStream.ReadTimeout = (int)timeout.TotalMilliseconds;
        // Stream read and write timeouts bound each blocking call the TLS layer makes on the
        // socket, including during the handshake.
        _tcpNetworkStream.WriteTimeout = (int)timeout.TotalMilliseconds;
        
        // Establish TLS connection with robust timeout
        _tlsClientProtocol = new TlsClientProtocol(_tcpNetworkStream!);
        // Set from inside the worker task and read only after Wait has returned true, when the
        // task has finished.
        var handshakeCompleted = false;
        Exception handshakeException = null;
        
        // The handshake limit is a fixed 30 seconds and does not follow the timeout argument.
        var tlsTimeout = TimeSpan.FromSeconds(30);
        
        // Handle TLS handshake with timeout
        var tlsTask = Task.Run(() =>
        {
            try
            {
                // The blocking handshake runs on a thread-pool task so the calling thread can stop
                // waiting after tlsTimeout.
                _tlsClientProtocol.Connect(new CustomTlsClient(uri));
                handshakeCompleted = true;
            }
            catch (Exception ex)
            {
                // The exception is kept instead of rethrown so it can be attached as the inner
                // exception of the IOException below.
                handshakeException = ex;
            }
        });
        
        // If the limit passes, closing the stream and socket makes the blocked handshake fail on
        // its worker thread instead of running on.
        if (!tlsTask.Wait(tlsTimeout))
        {
            // Force close connections on timeout
            try
            {
                _tlsClientProtocol.Close();
                _tcpNetworkStream?.Close();
                _tcpClient?.Close();
            }
            catch
            {
                // Ignore cleanup errors
            }
            // The message reports uri.Port, which can differ from the mapped port the connection
            // used.
            throw new TimeoutException($"TLS handshake timed out after {tlsTimeout.TotalSeconds} seconds for {uri.Host}:{uri.Port}");
        }
        
        // Verify TLS connection was established
        if (!handshakeCompleted)
        {
            if (handshakeException != null)
            {
                // A handshake that ended with an exception, including a TlsFatalAlert from
                // certificate checks, surfaces here as the inner exception.
                throw new IOException($"TLS handshake failed for {uri.Host}:{uri.Port}", handshakeException);
            }
            throw new IOException($"TLS handshake failed for unknown reason for {uri.Host}:{uri.Port}");
        }

        // Track connection info for reuse
        _lastConnectedHost = uri.Host;
        // Reuse information is recorded only after a completed handshake, so a failed attempt
        // never matches a later reuse check by host and port alone.
        _lastConnectedPort = port;
        _connectionEstablishedTime = DateTime.UtcNow;
        
        return _tlsClientProtocol.Stream;
    }
    
    /// <summary>
    /// Answers whether the held connection may be returned again, and answers false instead of
    /// throwing when any check fails or throws.
    /// </summary>
    private bool CanReuseConnection()
    {
        try
        {
            // Check if TLS protocol is closed
            if (_tlsClientProtocol?.IsClosed != false)
            {
                // The null-conditional answers false both when no protocol exists (null) and when
                // it is closed (true).
                return false;
            }
            
            // Check if TCP connection is still active
            if (_tcpClient?.Connected != true)
            {
                return false;
            }
            
            // Check if underlying streams are still valid
            if (_tcpNetworkStream?.CanRead != true && _tcpNetworkStream?.CanWrite != true)
            {
                // The stream counts as usable if it can still read or write; only when both are
                // false is reuse refused.
                return false;
            }
            
            // Check if TLS stream is accessible
            if (_tlsClientProtocol.Stream?.CanRead != true && _tlsClientProtocol.Stream?.CanWrite != true)
            {
                return false;
            }
            
            // Connection lifetime check
            if (DateTime.UtcNow - _connectionEstablishedTime > _connectionLifetime)
            {
                // For example, a connection made 301 seconds ago exceeds the 300-second lifetime
                // and is replaced.
                IRuntimeInfo.CentralLoggerS?.LogDebug("Connection lifetime exceeded, creating new connection");
                return false;
            }
            
            // Test if the connection is still alive using a non-blocking peek
            if (_tcpClient.Client != null && _tcpClient.Client.Poll(0, SelectMode.SelectError))
            {
                // Poll with a zero wait returns at once; SelectError reports a pending error on
                // the socket.
                IRuntimeInfo.CentralLoggerS?.LogDebug("TCP connection has errors, creating new connection");
                return false;
            }
            
            // A readable socket with no pending bytes means the peer has closed the connection
            if (_tcpClient.Client != null && _tcpClient.Client.Poll(0, SelectMode.SelectRead) && _tcpClient.Client.Available == 0)
            {
                // SelectRead also returns true when unread bytes are waiting, so a connection with
                // data pending (Available > 0) still counts as live.
                IRuntimeInfo.CentralLoggerS?.LogDebug("TCP connection closed by peer, creating new connection");
                return false;
            }
            
            return true;
        }
        catch (Exception ex)
        {
            IRuntimeInfo.CentralLoggerS?.LogDebug(ex, "Error checking connection reusability");
            return false;
        }
    }

    /// <summary>
    /// Opens a TCP connection and completes a handshake synchronously with no timeouts, returning
    /// the protocol that owns the new TcpClient.
    /// </summary>
    private static TlsClientProtocol OpenTlsClientConnection(string hostname, int port, TlsClient client)
    {
        TcpClient tcpClient = new TcpClient(hostname, port);
        TlsClientProtocol val = new TlsClientProtocol(tcpClient.GetStream());
        val.Connect(client);
        return val;
    }

    /// <summary>
    /// Closes TLS first, then the network stream, then the TCP client; each step has its own catch
    /// so one failure does not skip the later ones.
    /// </summary>
    public override bool Disconnect()
    {
        try
        {
            try
            {
                // Closing the TLS protocol first lets it finish its session while the socket below
                // is still open.
                _tlsClientProtocol?.Close();
            }
            catch (Exception ex)
            {
                IRuntimeInfo.CentralLoggerS?.LogDebug(ex, "Error closing TLS protocol");
            }
            
            try
            {
                _tcpNetworkStream?.Close();
                _tcpNetworkStream?.Dispose();
            }
            catch (Exception ex)
            {
                IRuntimeInfo.CentralLoggerS?.LogDebug(ex, "Error closing network stream");
            }
            
            try
            {
                _tcpClient?.Close();
                _tcpClient?.Dispose();
            }
            catch (Exception ex)
            {
                IRuntimeInfo.CentralLoggerS?.LogDebug(ex, "Error closing TCP client");
            }
            
            // True is returned even when an inner step failed and only logged its error.
            return true;
        }
        catch (Exception ex)
        {
            // Reached only when something escapes the inner handlers, such as the logging call
            // itself throwing.
            IRuntimeInfo.CentralLoggerS?.LogError(ex, "Error during disconnect");
            return false;
        }
        finally
        {
            // The finally clears the fields on every path, so CanReuseConnection answers false
            // afterwards even though the last host, port and time stay set.
            _tlsClientProtocol = null;
            _tcpNetworkStream = null;
            _tcpClient = null;
        }
    }

    #endregion

    #endregion
    
    /// <summary>
    /// Disconnect runs first and clears the fields, so the closing work happens inside this call;
    /// the array is built from the fields as Disconnect leaves them.
    /// </summary>
    protected override IEnumerable<object> GetDisposableResources()
    {
        // Force immediate disconnection on disposal
        Disconnect();
        
        return new IDisposable[] { _tcpNetworkStream, _tcpClient };
    }

    /// <summary>
    /// Drops all three references so the base class's disposal leaves nothing reachable through
    /// this instance.
    /// </summary>
    protected override void ReleaseReferencesToDisposableResources()
    {
        _tcpNetworkStream = null;
        _tcpClient = null;
        _tlsClientProtocol = null;
    }
}

/// <summary>
/// TLS client settings for one handshake: SNI from the request URI, cipher suites and versions
/// computed once per process, and a host-bound certificate check.
/// </summary>
internal  class CustomTlsClient : DefaultTlsClient
{
    private readonly Uri _uri;
    /// <summary>
    /// Created per client with the request host, so each handshake checks the certificate against
    /// the host actually contacted.
    /// </summary>
    private readonly CustomTlsAuthentication _authentication;
    
    public CustomTlsClient(Uri uri) : base(new BcTlsCrypto())
    {
        _uri = uri;
        var validateCertificates = true;
        // Certificate validation is always switched on for this client.
        _authentication = new CustomTlsAuthentication(uri.Host, validateCertificates);
    }
    
    protected override IList<ServerName> GetSniServerNames()
    {
        // SNI carries host names only, so IP-literal hosts fall back to the base class's choice.
        if (_uri.HostNameType != UriHostNameType.Dns)
        {
            return base.GetSniServerNames();
        }
        // IdnHost is the ASCII (punycode) form of an internationalized name, which is why ASCII
        // encoding is enough here.
        return new List<ServerName> { new ServerName(NameType.host_name, System.Text.Encoding.ASCII.GetBytes(_uri.IdnHost)) };
    }
    
    /// <summary>
    /// Runs once, from the static CipherSuites initializer, which appears after SecureCipherSuites;
    /// that order is needed because this method reads SecureCipherSuites through
    /// IsSecureCipherSuite and the fallback.
    /// </summary>
    private static int[] GetConfiguredCipherSuites()
    {
        try
        {
            // Try to get from configuration
            var configuredSuites = IRuntimeInfo.ConfigurationS?.CipherSuitesEnabled;
            if (configuredSuites != null && configuredSuites.Any())
            {
                // Keeps configured order but only suites found in SecureCipherSuites. For example,
                // a list of one unlisted suite and TLS_AES_128_GCM_SHA256 yields just
                // TLS_AES_128_GCM_SHA256. Each value is narrowed to 16 bits before comparison.
                var result = configuredSuites
                    .Where(suite => IsSecureCipherSuite((ushort)suite))
                    .Select(cipher => (int)(ushort)cipher)
                    .ToArray();
                
                if (result.Length == 0)
                {
                    // An all-filtered list is only logged at information level and then falls
                    // through to the default list.
                    IRuntimeInfo.CentralLoggerS?.LogInformation("No configured cipher suites available (filtered for security)");
                }
                else
                {
                    return result;
                }
            }
        }
        catch (Exception ex)
        {
            // Any failure while reading or filtering configuration is logged and ends in the same
            // default list.
            IRuntimeInfo.CentralLoggerS?.LogWarning(ex, "Failed to load configured cipher suites, using secure defaults");
        }
        
        // Fallback to secure defaults
        return SecureCipherSuites;
    }
    
    // Cache configured TLS versions using BouncyCastle constants
    private static readonly ProtocolVersion[] ProtocolVersions = PopulateSupportedSslProtocolVersions();
    
    // Secure TLS 1.2+ only cipher suites as fallback
    private static readonly int[] SecureCipherSuites = new[]
    {
        // TLS 1.3 cipher suites
        CipherSuite.TLS_AES_256_GCM_SHA384,
        CipherSuite.TLS_AES_128_GCM_SHA256,
        CipherSuite.TLS_CHACHA20_POLY1305_SHA256,
        
        // ECDHE cipher suites (Forward Secrecy)
        CipherSuite.TLS_ECDHE_RSA_WITH_AES_256_GCM_SHA384,
        CipherSuite.TLS_ECDHE_RSA_WITH_AES_128_GCM_SHA256,
        CipherSuite.TLS_ECDHE_ECDSA_WITH_AES_256_GCM_SHA384,
        CipherSuite.TLS_ECDHE_ECDSA_WITH_AES_128_GCM_SHA256,
        
        // ChaCha20-Poly1305 cipher suites
        CipherSuite.TLS_ECDHE_RSA_WITH_CHACHA20_POLY1305_SHA256,
        CipherSuite.TLS_ECDHE_ECDSA_WITH_CHACHA20_POLY1305_SHA256,
        
        // DHE cipher suites
        CipherSuite.TLS_DHE_RSA_WITH_AES_256_GCM_SHA384,
        CipherSuite.TLS_DHE_RSA_WITH_AES_128_GCM_SHA256,
        
        // AES-CBC cipher suites (Secure but GCM preferred)
        CipherSuite.TLS_ECDHE_RSA_WITH_AES_256_CBC_SHA384,
        CipherSuite.TLS_ECDHE_RSA_WITH_AES_128_CBC_SHA256,
        
        // Non-ephemeral cipher suites (No Forward Secrecy)
        CipherSuite.TLS_RSA_WITH_AES_256_GCM_SHA384,
        CipherSuite.TLS_RSA_WITH_AES_128_GCM_SHA256,
    };
    
    // Get cipher suites from configuration with secure defaults
    private static int[] CipherSuites { get; } = GetConfiguredCipherSuites();
    
    /// <summary>
    /// Determines if a cipher suite is secure based on RFC 9325 and current security recommendations
    /// </summary>
    private static bool IsSecureCipherSuite(int cipherSuite)
    {
        // Check if it's in our secure list
        return SecureCipherSuites.Contains(cipherSuite);
    }
    
    /// <summary>
    /// Hands the BouncyCastle engine the authentication built for this URI; the engine calls it
    /// during the handshake.
    /// </summary>
    public override TlsAuthentication GetAuthentication() => _authentication;
    
    /// <summary>
    /// Both cipher-suite hooks return the same cached array, so configuration changes after first
    /// use are not seen until the process restarts.
    /// </summary>
    public override int[] GetCipherSuites() => CipherSuites;

    protected override int[] GetSupportedCipherSuites() => CipherSuites;

    /// <summary>
    /// Versions come from a static array filled on first use of the class, so they also stay fixed
    /// for the process lifetime.
    /// </summary>
    protected override ProtocolVersion[] GetSupportedVersions() => ProtocolVersions;

    /// <summary>
    /// Converts .NET SslProtocols to BouncyCastle ProtocolVersion array
    /// Based on RFC 9325 security recommendations - only secure versions
    /// </summary>
    private static ProtocolVersion[] PopulateSupportedSslProtocolVersions()
    {
        try
        {
            // The configured order is kept and becomes the order of versions the client offers.
            var configuredProtocols = IRuntimeInfo.ConfigurationS?.SupportedSslProtocolsOrdered;
        
            // Validate configured protocols
            if (configuredProtocols == null || 
                configuredProtocols.Contains(SslProtocols.None) ||
                !configuredProtocols.Any())
            {
                // Secure defaults: TLS 1.2/1.3 only, no SSL/TLS 1.0/1.1
                return new[] { ProtocolVersion.TLSv13, ProtocolVersion.TLSv12 };
            }

            // Convert configured protocols to BouncyCastle versions
            var result = configuredProtocols
                .Where(protocol => protocol == SslProtocols.Tls12 || protocol == SslProtocols.Tls13)
                .Select(sslProtocol => sslProtocol switch
                {
                    SslProtocols.Tls12 => ProtocolVersion.TLSv12,
                    SslProtocols.Tls13 => ProtocolVersion.TLSv13,
                    _ => null
                })
                .Where(p => p != null)
                .ToArray();

            // Ensure we have at least one secure version
            if (result.Length == 0)
            {
                IRuntimeInfo.CentralLoggerS?.LogWarning("No secure TLS versions configured, using TLS 1.2 and TLS 1.3");
                // For example, a configuration of only Tls11 passes the null and empty checks, is
                // fully filtered out and lands here with TLS 1.3 and 1.2.
                return new[] { ProtocolVersion.TLSv13, ProtocolVersion.TLSv12 };
            }
            
            return result;
        }
        catch (Exception ex)
        {
            IRuntimeInfo.CentralLoggerS?.LogError(ex, "Failed to configure TLS versions, using secure defaults");
            // A configuration read failure also yields TLS 1.3 then 1.2, the same as the empty and
            // invalid cases.
            return new[] { ProtocolVersion.TLSv13, ProtocolVersion.TLSv12 };
        }
    }
}

/// <summary>
/// Checks the server's certificate during the handshake and rejects it by throwing TlsFatalAlert,
/// which aborts the handshake.
/// </summary>
internal class CustomTlsAuthentication : TlsAuthentication
{
    private readonly ILogger _logger;
    private readonly bool _validateCertificates;
    /// <summary>
    /// Host the certificate must name; when null or empty the name check is skipped and only dates
    /// and chain are checked.
    /// </summary>
    private readonly string _expectedHostname;

    public CustomTlsAuthentication(string expectedHostname = null, bool validateCertificates = true)
    {
        _expectedHostname = expectedHostname;
        _validateCertificates = validateCertificates;
        // The logger is read once at construction and may be null; every use is null-conditional.
        _logger = IRuntimeInfo.CentralLoggerS;
    }

    /// <summary>
    /// Null here means no client certificate is sent, even when the server asks for one.
    /// </summary>
    public TlsCredentials GetClientCredentials(CertificateRequest certificateRequest)
    {
        // Client certificates not supported for this context
        return null;
    }

    /// <summary>
    /// Checks run in order: presence, validity period, host name, then chain; the first failure
    /// throws and the later checks do not run.
    /// </summary>
    public void NotifyServerCertificate(TlsServerCertificate serverCertificate)
    {
        if (!_validateCertificates)
        {
            _logger?.LogWarning("Certificate validation is disabled. Accepting all certificates (INSECURE)");
            return;
        }

        if (serverCertificate == null || serverCertificate.Certificate == null)
        {
            throw new TlsFatalAlert(AlertDescription.bad_certificate, "Server certificate is null");
        }

        // Get the primary certificate
        var certList = serverCertificate.Certificate.GetCertificateList();
        if (certList == null || certList.Length == 0)
        {
            throw new TlsFatalAlert(AlertDescription.bad_certificate, "Server certificate chain is empty");
        }

        try
        {
            // Additional security: validate certificate matches expected server
            var primaryCert = certList[0];
            // The first entry is the server's own certificate; the rest are treated as
            // intermediates when building the chain.
            var certStructure = Org.BouncyCastle.Asn1.X509.X509CertificateStructure.GetInstance(primaryCert.GetEncoded());
            
            // Check certificate validity period
            var now = DateTime.UtcNow;
            var validFrom = certStructure.StartDate.ToDateTime();
            var validTo = certStructure.EndDate.ToDateTime();
            
            // Dates are compared in UTC because now comes from DateTime.UtcNow.
            if (now < validFrom)
            {
                throw new TlsFatalAlert(AlertDescription.bad_certificate, 
                    $"Certificate is not yet valid. Valid from: {validFrom:yyyy-MM-dd HH:mm:ss} UTC");
            }
            
            if (now > validTo)
            {
                throw new TlsFatalAlert(AlertDescription.bad_certificate, 
                    $"Certificate has expired. Expired on: {validTo:yyyy-MM-dd HH:mm:ss} UTC");
            }
            
            // Check that the certificate was issued for the host being contacted
            if (!string.IsNullOrEmpty(_expectedHostname) && !MatchesHostname(certStructure, _expectedHostname))
            {
                throw new TlsFatalAlert(AlertDescription.bad_certificate, 
                    $"Certificate does not match host name {_expectedHostname}");
            }
            
            // Validate the certificate chain against the trusted roots
            using (var leafCertificate = new X509Certificate2(primaryCert.GetEncoded()))
            using (var chain = new X509Chain())
            {
                // Revocation is not checked, so the chain build covers signatures, validity and
                // the root store but not revocation status.
                chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                // Intermediates sent by the server are offered to the chain builder, which still
                // needs a root from the machine's store.
                foreach (var intermediate in certList.Skip(1))
                {
                    chain.ChainPolicy.ExtraStore.Add(new X509Certificate2(intermediate.GetEncoded()));
                }
                
                // Build returns false rather than throwing for an incomplete or rejected chain,
                // hence the explicit alert.
                if (!chain.Build(leafCertificate))
                {
                    throw new TlsFatalAlert(AlertDescription.bad_certificate, "Certificate chain is not trusted");
                }
            }
        }
        catch (TlsFatalAlert)
        {
            // Alerts raised above pass through unchanged so their descriptions and messages are
            // kept.
            throw;
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Certificate validation failed");
            // Any other error, such as failing to parse the certificate, becomes a bad_certificate
            // alert carrying the original message.
            throw new TlsFatalAlert(AlertDescription.bad_certificate, "Certificate validation failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Matches against Subject Alternative Names first; the subject common name is consulted only
    /// when there are no DNS entries and the host is not an IP address.
    /// </summary>
    private static bool MatchesHostname(X509CertificateStructure certificate, string hostname)
    {
        // Brackets come off IPv6 literals and a trailing dot off absolute names, so "[::1]"
        // becomes "::1" and "h.b.c." becomes "h.b.c".
        var host = hostname.Trim('[', ']').TrimEnd('.');
        var isAddress = IPAddress.TryParse(host, out var address);
        var extensions = certificate.TbsCertificate.Extensions;
        var altNames = extensions == null ? null : GeneralNames.FromExtensions(extensions, X509Extensions.SubjectAlternativeName);
        var hasDnsNames = false;
        if (altNames != null)
        {
            foreach (var name in altNames.GetNames())
            {
                if (name.TagNo == GeneralName.DnsName)
                {
                    hasDnsNames = true;
                    if (!isAddress && MatchesDnsName(DerIA5String.GetInstance(name.Name).GetString(), host))
                    {
                        return true;
                    }
                }
                else if (name.TagNo == GeneralName.IPAddress && isAddress)
                {
                    // Compares raw address bytes, so an IPv4 host matches only a four-byte entry
                    // and an IPv6 host only a sixteen-byte one.
                    if (Arrays.AreEqual(Asn1OctetString.GetInstance(name.Name).GetOctets(), address.GetAddressBytes()))
                    {
                        return true;
                    }
                }
            }
        }

        // Once any DNS entry exists, or the host is an IP address, failing the loop means no match
        // and the common name is ignored.
        if (hasDnsNames || isAddress)
        {
            return false;
        }

        var commonNames = certificate.Subject.GetValueList(X509Name.CN);
        return commonNames.Any(cn => MatchesDnsName(cn, host));
    }

    /// <summary>
    /// Compares ignoring case; a leading "*." matches exactly one label, so "*.b.c" matches "a.b.c"
    /// but neither "b.c" nor "x.a.b.c".
    /// </summary>
    private static bool MatchesDnsName(string pattern, string host)
    {
        pattern = pattern.TrimEnd('.');
        if (pattern.StartsWith("*.", StringComparison.Ordinal))
        {
            var dot = host.IndexOf('.');
            // dot > 0 rejects hosts with no dot or starting with one, so the wildcard never covers
            // an empty label.
            return dot > 0 && string.Equals(pattern.Substring(2), host.Substring(dot + 1), StringComparison.OrdinalIgnoreCase);
        }
        return string.Equals(pattern, host, StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>
/// Authentication that accepts every server certificate and answers client-certificate requests
/// from test credential files through the context it was given.
/// </summary>
internal class MockTlsAuthentication : TlsAuthentication
{
    private readonly TlsContext m_context;

    internal MockTlsAuthentication(TlsContext context)
    {
        m_context = context;
    }

    /// <summary>
    /// Leaving this empty means the handshake accepts the server's certificate without checks.
    /// </summary>
    public void NotifyServerCertificate(TlsServerCertificate serverCertificate)
    {
    }

    public TlsCredentials GetClientCredentials(CertificateRequest certificateRequest)
    {
        // Credentials are returned only when the request lists certificate type 1; otherwise no
        // client certificate is sent.
        if (certificateRequest.CertificateTypes == null || !Arrays.Contains(certificateRequest.CertificateTypes, 1))
        {
            return null;
        }

        // The PEM file names are passed as they stand, with the context and the server's signature
        // algorithms, to the test utility that builds the credentials.
        return TlsTestUtilities.LoadSignerCredentials(m_context, certificateRequest.SupportedSignatureAlgorithms, 1, "x509-client-rsa.pem", "x509-client-key-rsa.pem");
    }
}
