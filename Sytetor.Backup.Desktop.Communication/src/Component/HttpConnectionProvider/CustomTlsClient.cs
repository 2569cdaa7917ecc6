using System.Net.Security;
using System.Security.Authentication;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using Org.BouncyCastle.Tls;
using Org.BouncyCastle.Tls.Crypto.Impl.BC;

namespace Sytetor.Backup.Desktop.Communication.Component.HttpConnectionProvider;

// TlsClient implementation of BouncyCastle.Cryptography ...
internal class CustomTlsClient : DefaultTlsClient
{
    private readonly Uri _uri;
    private readonly CustomTlsAuthentication _authentication;

    // Supported TLS versions retrieved from configuration
    private static readonly ProtocolVersion[] ProtocolVersions = PopulateSupportedSslProtocolVersions();

    // Default secure cipher suites
    private static readonly int[] SecureCipherSuites =
    [
        // TLS 1.3 cipher suites (BouncyCastle enum values)
        (int)CipherSuite.TLS_AES_256_GCM_SHA384, // 4866 (0x1302)
        (int)CipherSuite.TLS_AES_128_GCM_SHA256, // 4865 (0x1301)
        (int)CipherSuite.TLS_CHACHA20_POLY1305_SHA256, // 4867 (0x1303)

        // TLS 1.2 elliptic curve + AES-GCM
        (int)CipherSuite.TLS_ECDHE_RSA_WITH_AES_256_GCM_SHA384, // 49200 (0xC030)
        (int)CipherSuite.TLS_ECDHE_RSA_WITH_AES_128_GCM_SHA256, // 49199 (0xC02F)
        (int)CipherSuite.TLS_ECDHE_ECDSA_WITH_AES_256_GCM_SHA384, // 49196 (0xC02C)
        (int)CipherSuite.TLS_ECDHE_ECDSA_WITH_AES_128_GCM_SHA256, // 49195 (0xC02B)
        (int)CipherSuite.TLS_ECDHE_RSA_WITH_CHACHA20_POLY1305_SHA256, // 52392 (0xCCA8)
        (int)CipherSuite.TLS_ECDHE_ECDSA_WITH_CHACHA20_POLY1305_SHA256, // 52393 (0xCCA9)

        // TLS 1.2 DHE/RSA and CBC mode suites (SHA256/384 + AES)
        (int)CipherSuite.TLS_DHE_RSA_WITH_AES_256_GCM_SHA384, // 159 (0x009F)
        (int)CipherSuite.TLS_DHE_RSA_WITH_AES_128_GCM_SHA256, // 158 (0x009E)
        (int)CipherSuite.TLS_ECDHE_RSA_WITH_AES_256_CBC_SHA384, // 49192 (0xC028)
        (int)CipherSuite.TLS_ECDHE_RSA_WITH_AES_128_CBC_SHA256, // 49191 (0xC027)
        (int)CipherSuite.TLS_RSA_WITH_AES_256_GCM_SHA384, // 157 (0x009D)
        (int)CipherSuite.TLS_RSA_WITH_AES_128_GCM_SHA256 // 156 (0x009C)
    ];

    /// <summary>
    /// This must stay below SecureCipherSuites: static fields initialise in text order, and
    /// GetConfiguredCipherSuites reads that array. It is read once per process, so later
    /// configuration changes are not picked up.
    /// </summary>
    private static int[] CipherSuites { get; } = GetConfiguredCipherSuites();

    public CustomTlsClient(Uri uri)
        // you can use different encryption and hashing methods
        : base(new BcTlsCrypto())
    {
        _uri = uri;

        // Enable certificate validation for security
        var validateCertificates = true;
        // The URI host becomes the name the leaf certificate must match.
        _authentication = new CustomTlsAuthentication(uri.Host, validateCertificates);
    }

    /// <summary>
    ///     Retrieves and filters the configured cipher suites, ensuring only secure ones are used.
    /// </summary>
    private static int[] GetConfiguredCipherSuites()
    {
        try
        {
            // Configured suites are kept only if they also appear in SecureCipherSuites, in
            // configured order. Configuration can narrow or reorder the defaults but never add to
            // them; for example [0xC02F, 0x0035] becomes [49199].
            var configured = IRuntimeInfo.ConfigurationS?.CipherSuitesEnabled;
            if (configured != null && configured.Any())
            {
                // Convert and validate cipher suites
                var secureCipherSuites = configured
                    .Where(suite => IsSecureCipherSuite((ushort)suite))
                    .Select(cipher => (int)cipher)
                    .ToArray();

                if (secureCipherSuites.Length == 0)
                {
                    IRuntimeInfo.CentralLoggerS?.LogInformation(
                        "No configured cipher suites available (filtered for security)");
                    return Array.Empty<int>();
                }

                return secureCipherSuites;
            }
        }
        catch (Exception ex)
        {
            // A read failure, a null configuration or an empty list all end at the default list
            // below.
            IRuntimeInfo.CentralLoggerS?.LogWarning(ex,
                "Failed to load configured cipher suites, using secure defaults");
        }

        return SecureCipherSuites;
    }

    /// <summary>
    ///     Determines if a cipher suite is considered secure.
    /// </summary>
    private static bool IsSecureCipherSuite(int cipherSuite)
    {
        // Membership in the default list is the only test applied.
        return SecureCipherSuites.Contains(cipherSuite);
    }

    public override TlsAuthentication GetAuthentication() => _authentication;

    protected override IList<ServerName> GetSniServerNames()
    {
        // SNI is sent only for DNS names, because RFC 6066 does not allow IP literals as
        // host_name.
        if (_uri.HostNameType != UriHostNameType.Dns)
            return base.GetSniServerNames();
        // IdnHost is the punycode form, so the ASCII encoding keeps internationalised names
        // intact.
        return new List<ServerName> { new ServerName(NameType.host_name, System.Text.Encoding.ASCII.GetBytes(_uri.IdnHost)) };
    }

    /// <summary>
    /// Both overrides return the same array, so the offered and supported suite sets match.
    /// </summary>
    public override int[] GetCipherSuites() => CipherSuites;

    protected override int[] GetSupportedCipherSuites() => CipherSuites;

    /// <summary>
    /// The configured order is kept; the defaults put TLS 1.3 first.
    /// </summary>
    protected override ProtocolVersion[] GetSupportedVersions() => ProtocolVersions;

    /// <summary>
    ///     Configures supported TLS versions from the runtime configuration.
    ///     Converts .NET SslProtocols to BouncyCastle ProtocolVersion values.
    /// </summary>
    /// <returns>Array of supported ProtocolVersion values</returns>
    private static ProtocolVersion[] PopulateSupportedSslProtocolVersions()
    {
        try
        {
            var configured = IRuntimeInfo.ConfigurationS?.SupportedSslProtocolsOrdered;
            // A null or empty list, or any None entry, selects the defaults.
            if (configured == null || configured.Contains(SslProtocols.None) || !configured.Any())
                // Default to secure TLS versions
                return [ProtocolVersion.TLSv13, ProtocolVersion.TLSv12];

            // Map .NET SslProtocols to BouncyCastle ProtocolVersion
            var supportedVersions = configured
                .Where(protocol => protocol is SslProtocols.Tls12 or SslProtocols.Tls13)
                .Select(sslProtocol => sslProtocol switch
                {
                    SslProtocols.Tls12 => ProtocolVersion.TLSv12,
                    SslProtocols.Tls13 => ProtocolVersion.TLSv13,
                    _ => null // Skip unsupported protocols
                })
                .Where(p => p != null)
                .ToArray();

            // This happens when only older protocols such as Tls11 are configured, since the
            // filter keeps only Tls12 and Tls13.
            if (supportedVersions.Length == 0)
            {
                IRuntimeInfo.CentralLoggerS?.LogWarning(
                    "No secure TLS versions configured, using TLS 1.2 and TLS 1.3");
                return [ProtocolVersion.TLSv13, ProtocolVersion.TLSv12];
            }

            return supportedVersions;
        }
        catch (Exception ex)
        {
            IRuntimeInfo.CentralLoggerS?.LogError(ex,
                "Failed to configure TLS versions, using secure defaults");
            return [ProtocolVersion.TLSv13, ProtocolVersion.TLSv12];
        }
    }
}
