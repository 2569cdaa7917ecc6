/*
 * Answers BouncyCastle's TLS authentication callbacks without checking the server certificate.
 * When the server requests an rsa_sign client certificate, it supplies RSA credentials from PEM
 * files; the constructor's context is kept only for loading them.
 */
using Org.BouncyCastle.Tls;
using Org.BouncyCastle.Tls.Crypto;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Utilities;

namespace Sytetor.Backup.Desktop.Communication.Component.HttpConnectionProvider;

internal class MockTlsAuthentication : TlsAuthentication
{
    internal MockTlsAuthentication(TlsContext context)
    {
        m_context = context;
    }

    private readonly TlsContext m_context;

    public void NotifyServerCertificate(TlsServerCertificate serverCertificate)
    {
    }

    public TlsCredentials? GetClientCredentials(CertificateRequest certificateRequest)
    {
        short[]? certificateTypes = certificateRequest.CertificateTypes;
        // Returning null sends no client certificate, including when the request lists no
        // certificate types.
        if (certificateTypes == null || !Arrays.Contains(certificateTypes, ClientCertificateType.rsa_sign))
            return null;

        return TlsTestUtilities.LoadSignerCredentials(
            m_context,
            certificateRequest.SupportedSignatureAlgorithms,
            SignatureAlgorithm.rsa,
            "x509-client-rsa.pem",
            "x509-client-key-rsa.pem");
    }
}
