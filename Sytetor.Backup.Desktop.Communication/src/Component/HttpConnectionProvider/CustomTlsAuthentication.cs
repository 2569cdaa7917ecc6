using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using Org.BouncyCastle.Tls;
using CertificateRequest = Org.BouncyCastle.Tls.CertificateRequest;

namespace Sytetor.Backup.Desktop.Communication.Component.HttpConnectionProvider;

/// <summary>
///     Custom TLS authentication implementation that handles server certificate validation.
///     Provides server authentication for TLS connections using BouncyCastle.
///     This class implements the TlsAuthentication interface to manage client certificate handling
///     and server certificate validation during TLS handshakes.
/// </summary>
/// <remarks>
///     This implementation includes the following certificate validation:
///     - Certificate expiration checks
///     - Certificate chain validation
/// </remarks>
internal class CustomTlsAuthentication : TlsAuthentication
{
    private readonly Microsoft.Extensions.Logging.ILogger? _logger;
    private readonly bool _validateCertificates;
    private readonly string? _expectedHostname;

    public CustomTlsAuthentication(string? expectedHostname = null, bool validateCertificates = true)
    {
        _expectedHostname = expectedHostname;
        _validateCertificates = validateCertificates;
        // The logger may be null; every use is null-conditional.
        _logger = IRuntimeInfo.CentralLoggerS;
    }

    /// <summary>
    /// Returning null means no client certificate is sent, even if the server asks for one.
    /// </summary>
    public TlsCredentials? GetClientCredentials(CertificateRequest certificateRequest)
    {
        // Server authentication only - no client credentials needed
        return null;
    }

    public void NotifyServerCertificate(TlsServerCertificate serverCertificate)
    {
        // This check runs before the null checks, so with validation off even a missing
        // certificate is accepted.
        if (!_validateCertificates)
        {
            _logger?.LogWarning("Certificate validation is disabled. Accepting all certificates (INSECURE)");
            return;
        }

        // A null TlsServerCertificate and a null Certificate inside it are handled alike: both
        // abort the handshake with bad_certificate.
        if (serverCertificate?.Certificate == null)
            throw new TlsFatalAlert(AlertDescription.bad_certificate, "Server certificate is null");

        // Entry 0 is the server's own (leaf) certificate, as TLS orders the Certificate message;
        // any later entries are intermediates.
        var certificateChain = serverCertificate.Certificate.GetCertificateList();
        if (certificateChain == null || certificateChain.Length == 0)
            throw new TlsFatalAlert(AlertDescription.bad_certificate, "Server certificate chain is empty");

        // The TlsFatalAlert catch comes first so the specific alerts thrown inside are not
        // rewrapped by the general handler.
        try
        {
            // Parse the BouncyCastle certificate for BouncyCastle-specific validation
            var bouncyCert = Org.BouncyCastle.Asn1.X509.X509CertificateStructure.GetInstance(
                certificateChain[0].GetEncoded());

            // Basic certificate validation checks
            var now = DateTime.UtcNow;
            // These dates come from the leaf only; the validity of intermediates is left to
            // chain.Build below.
            var notBefore = bouncyCert.StartDate.ToDateTime();
            var notAfter = bouncyCert.EndDate.ToDateTime();

            // Check if certificate is currently valid (not yet valid or expired)
            if (now < notBefore)
                throw new TlsFatalAlert(AlertDescription.bad_certificate,
                    $"Certificate is not yet valid. Valid from: {notBefore:yyyy-MM-dd HH:mm:ss} UTC");

            if (now > notAfter)
                throw new TlsFatalAlert(AlertDescription.bad_certificate,
                    $"Certificate has expired. Expired on: {notAfter:yyyy-MM-dd HH:mm:ss} UTC");

            // Validate the certificate chain against the trusted root store
            using var leafCertificate = new X509Certificate2(certificateChain[0].GetEncoded());
            using var chain = new X509Chain();
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            // The loop starts at 1 so that only the intermediates go into ExtraStore, letting
            // Build link the leaf to a root in the system store.
            for (var i = 1; i < certificateChain.Length; i++)
                chain.ChainPolicy.ExtraStore.Add(new X509Certificate2(certificateChain[i].GetEncoded()));

            // Build reports an untrusted or broken chain by returning false rather than throwing,
            // so the result must be checked.
            if (!chain.Build(leafCertificate))
                throw new TlsFatalAlert(AlertDescription.bad_certificate, "Certificate chain validation failed");

            // Verify the certificate was issued for the expected host name
            if (!string.IsNullOrEmpty(_expectedHostname) && !leafCertificate.MatchesHostname(_expectedHostname))
                throw new TlsFatalAlert(AlertDescription.bad_certificate, "Certificate does not match the expected host name");
        }
        catch (TlsFatalAlert)
        {
            // Re-throw TLS alerts as-is
            throw;
        }
        catch (Exception ex)
        {
            // Any other error, such as undecodable certificate bytes, is logged and turned into
            // bad_certificate so the handshake ends with a TLS alert.
            _logger?.LogError(ex, "Certificate validation failed");
            throw new TlsFatalAlert(AlertDescription.bad_certificate, $"Certificate validation failed: {ex.Message}");
        }
    }
}
