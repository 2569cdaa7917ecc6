using System.Collections.Concurrent;
using System.Net;
using System.Net.Security;
using System.Security.Authentication;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Model;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;

/// <summary>
/// Application settings, including the TLS choices for the stream api connection.
/// </summary>
public class AppConfiguration
{
    private string _productVersion;

    /// <summary>
    /// Organization name
    /// </summary>
    public string OrganizationName { get; set; }
    /// <summary>
    /// Product name in written format
    /// </summary>
    public string ProductName { get; set; }
    /// <summary>
    /// URL compatible product name
    /// </summary>
    public string ProductNameNormalized { get; set; }
    /// <summary>
    /// Product version number including build number.
    /// </summary>
    public string ProductVersion
    {
        get => _productVersion;
        set
        {
            // Keeps only the text before the first space, e.g. "2.4.1 (build 77)" gives "2.4.1";
            // with no space the whole value is used. A null value throws here.
            ProductVersionShort = value.Contains(' ') ? value.Substring(0, value.IndexOf(' ')) : value;
            _productVersion = value;
        }
    }

    /// <summary>
    /// Product version number without build number.
    /// </summary>
    public string ProductVersionShort { get; set; }
    /// <summary>
    /// Contact email of organization
    /// </summary>
    public string ContactEmail { get; set; }
    /// <summary>
    /// Indicates which Category of Diagnostics instead of failing will log errors and continue execution of synchronization.
    /// </summary>
    public Dictionary<DiagnosticsCategory, SynchronizationDiagnosticsFailBehavior> DiagnosticsFailBehavior { get; set; }
    /// <summary>
    /// Used to explicitly indicate a preferred searching provider for the System File Search operation.
    /// </summary>
    /// <remarks>Use the PreferredFileSystemSearchProvider value if this config value needs to use the elevated rights. If that option is possible.</remarks>
    public string PreferredFileSystemSearchProvider { get; set; }

    private IEnumerable<string> discoveryOnlyFileExtensions;

    /// <summary>
    /// File extensions that will be synchronized only discovery event.
    /// </summary>
    public IEnumerable<string> DiscoveryOnlyFileExtensions
    {
        get => discoveryOnlyFileExtensions;
        // Extensions are trimmed and upper-cased so later comparisons should use the upper-case
        // form, e.g. " .mdf" becomes ".MDF". The projection is lazy and runs again on each
        // enumeration; a null value throws.
        set => discoveryOnlyFileExtensions = value.Select(item => item.Trim().ToUpperInvariant());
    }
    /// <summary>
    /// Indicates whether logging is enabled for discovery only files.
    /// </summary>
    public bool DiscoveryOnlyFileEventsLoggingEnabled { get; set; }
    /// <summary>
    /// Ignored file events blocked immediately or not. If you need to wait for a point in time, you should make this configurably false.
    /// </summary>
    public bool IgnoredFileEventsBlockedImmediately { get; set; }
    /// <summary>
    /// Indicates whether logging is enabled for ignored files.
    /// </summary>
    public bool IgnoredFileEventsLoggingEnabled { get; set; }
    /// <summary>
    /// Base directory path of the temporary working directory 
    /// </summary>
    public string TempDirectoryPath { get; set; }
    /// <summary>
    /// Default language code when no language setting is applied
    /// </summary>
    public string DefaultLanguageCode { get; set; }
    /// <summary>
    /// Base url of cloud stream api without route or query.
    /// </summary>
    public string StreamApiBaseAddress { get; set; }
    /// <summary>
    /// Indicates Http connection provided to connect to event stream api.
    /// </summary>
    public HttpConnectionProvider HttpConnectionProvider { get; set; }
    /// <summary>
    /// Application Protocol List used in the TLS connection is indicated in order of highest to lowest priority.
    /// </summary>
    public List<SslApplicationProtocol> SupportedApplicationProtocolsOrdered { get; set; }
    /// <summary>
    /// SSL Protocols included in the TSL connection are indicated in order of highest to lowest priority.
    /// </summary>
    public List<SslProtocols> SupportedSslProtocolsOrdered { get; set; }
    /// <summary>
    /// Used as a basis for the generation of the CipherSuitesEnabled, CipherSuites
    /// </summary>
    public CipherSuitesConfiguration CipherSuitesConfiguration { get; set; }

    /// <summary>
    /// Static cache shared by every instance and built once from the global configuration, not from
    /// this instance's CipherSuitesConfiguration. Each property name of that configuration must
    /// match a TlsCipherSuite member and its value must be a bool, or Enum.Parse or the cast
    /// throws.
    /// </summary>
    private static ConcurrentDictionary<TlsCipherSuite, bool> _cipherSuites;
    public IReadOnlyDictionary<TlsCipherSuite, bool> CipherSuites =>
        _cipherSuites ??= new ConcurrentDictionary<TlsCipherSuite, bool>(
            Sytetor.Backup.Desktop.Interoperability.Domains.Common.IRuntimeInfo.ConfigurationS.CipherSuitesConfiguration
                 .GetType().GetProperties().Select(property => new
                 {
                     Cipher = Enum.Parse<TlsCipherSuite>(property.Name),
                     Enabled = (bool)property.GetValue(Sytetor.Backup.Desktop.Interoperability.Domains.Common.IRuntimeInfo.ConfigurationS.CipherSuitesConfiguration)
                 }).ToDictionary(item => item.Cipher, item => item.Enabled));
    /// <summary>
    /// Static and filled on first read, so later changes to the cipher settings are not picked up.
    /// </summary>
    private static TlsCipherSuite[] _cipherSuitesEnabled;
    public TlsCipherSuite[] CipherSuitesEnabled => _cipherSuitesEnabled ??=
        CipherSuites
            .Where(cipher => cipher.Value)
            .Select(cipher => cipher.Key)
            .ToArray();

    /// <summary>
    /// An empty list, None or Default yields None, leaving protocol choice to the operating system.
    /// Otherwise only Tls to Tls13 are kept and combined as flags, e.g. Tls12 and Tls13 give
    /// Tls12|Tls13; if none qualify the result is None. The check reads this instance's list but
    /// the flags come from the global configuration. Cached after the first read.
    /// </summary>
    private SslProtocols? _sslProtocols;
    public SslProtocols SslProtocols =>
        (_sslProtocols ??= SupportedSslProtocolsOrdered.Count == 0
                           || SupportedSslProtocolsOrdered.Contains(SslProtocols.None)
                           || SupportedSslProtocolsOrdered.Contains(SslProtocols.Default)
                           ? SslProtocols.None :
                           Sytetor.Backup.Desktop.Interoperability.Domains.Common.IRuntimeInfo.ConfigurationS.SupportedSslProtocolsOrdered
                               .Where(sslProtocol => sslProtocol switch
                               {
                                   SslProtocols.Tls or SslProtocols.Tls11 or SslProtocols.Tls12 or SslProtocols.Tls13 => true,
                                   _ => false,
                               })
                               .Aggregate(SslProtocols.None, (current, sslProtocol) => current | sslProtocol));

    /// <summary>
    /// Same rule mapped to SecurityProtocolType: empty, None or Default yields SystemDefault.
    /// SystemDefault is zero, so seeding the flag combination with it adds nothing, e.g. Tls12 and
    /// Tls13 give Tls12|Tls13. The filter runs first, so the throwing branch is never reached.
    /// Cached after the first read.
    /// </summary>
    private SecurityProtocolType? _securityProtocolType;
    public SecurityProtocolType SecurityProtocolType =>
        (_securityProtocolType ??= SupportedSslProtocolsOrdered.Count == 0
                                   || SupportedSslProtocolsOrdered.Contains(SslProtocols.None)
                                   || SupportedSslProtocolsOrdered.Contains(SslProtocols.Default)
                                   ? SecurityProtocolType.SystemDefault :
                                   SupportedSslProtocolsOrdered
                                       .Where(sslProtocol => sslProtocol switch
                                       {
                                           SslProtocols.Tls or SslProtocols.Tls11 or SslProtocols.Tls12 or SslProtocols.Tls13 => true,
                                           _ => false
                                       }).Aggregate(SecurityProtocolType.SystemDefault, (current, sslProtocol) => current |
                                                                                                                  sslProtocol switch
                                                                                                                  {
                                                                                                                      SslProtocols.Tls => SecurityProtocolType.Tls,
                                                                                                                      SslProtocols.Tls11 => SecurityProtocolType.Tls11,
                                                                                                                      SslProtocols.Tls12 => SecurityProtocolType.Tls12,
                                                                                                                      SslProtocols.Tls13 => SecurityProtocolType.Tls13,
                                                                                                                      _ => throw new ArgumentOutOfRangeException(nameof(sslProtocol), sslProtocol, null)
                                                                                                                  }));

    /// <summary>
    /// Null when the list is empty or holds Default, so no application protocols are set for
    /// negotiation. Otherwise only Http11, Http2 and Http3 are kept, mapped in their listed
    /// priority order from the global configuration. A null result is not cached and is computed
    /// again on each read.
    /// </summary>
    private System.Net.Security.SslApplicationProtocol[] _sslApplicationProtocols;
    public System.Net.Security.SslApplicationProtocol[] SslApplicationProtocols =>
        _sslApplicationProtocols ??=
                    SupportedApplicationProtocolsOrdered.Count != 0 &&
                    !SupportedApplicationProtocolsOrdered.Contains(Configuration.Model.SslApplicationProtocol.Default)
                        ? Sytetor.Backup.Desktop.Interoperability.Domains.Common.IRuntimeInfo.ConfigurationS.SupportedApplicationProtocolsOrdered
                            .Where(item => item switch
                            {
                                Configuration.Model.SslApplicationProtocol.Http11 or Configuration.Model.SslApplicationProtocol.Http2 or Configuration.Model.SslApplicationProtocol.Http3 => true,
                                _ => false
                            })
                            .Select(item => item switch
                            {
                                Configuration.Model.SslApplicationProtocol.Http11 => System.Net.Security.SslApplicationProtocol.Http11,
                                Configuration.Model.SslApplicationProtocol.Http2 => System.Net.Security.SslApplicationProtocol.Http2,
                                Configuration.Model.SslApplicationProtocol.Http3 => System.Net.Security.SslApplicationProtocol.Http3,
                                _ => throw new ArgumentOutOfRangeException(nameof(item), item, null)
                            }).ToArray()
                        : null;
    /// <summary>
    /// Represents that if the network flow will be recorded or not 
    /// </summary>
    public bool ExportFileTransferCommunications { get; set; }
}
