/*
 * Holds a set of independent on/off switches, one public read-write bool auto-property per TLS
 * cipher suite name, with no methods, validation or logic of its own. A new instance starts with
 * every switch false, because false is the default for bool, so a suite counts as enabled only
 * once something sets its flag to true. The flags share no state and need no call order: any mix
 * of true and false, including all false, is a value the class accepts. The property name is the
 * only link between a flag and the suite it stands for, since no attribute or code here maps a
 * name to a wire identifier.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;

/// <summary>
/// The implicit parameterless constructor lets callers create an instance with new and set flags
/// through an object initializer. Because it is a reference type with public setters, any holder of
/// a reference can change a flag at any time, and every other holder of that reference sees the
/// change. Each name follows the standard layout: key exchange, then authentication, then WITH,
/// then the bulk cipher with its key size and mode, then the hash.
/// </summary>
public class CipherSuitesConfiguration
{
    /// <summary>
    /// These ECDHE_PSK suites mix a pre-shared key into an ephemeral elliptic-curve exchange. In
    /// suite names, CCM_8 means CCM with an 8-byte authentication tag, while plain CCM and GCM use
    /// a 16-byte tag. So TLS_ECDHE_PSK_WITH_AES_128_CCM_SHA256 and its CCM_8 neighbour are separate
    /// suites with separate flags, not aliases.
    /// </summary>
    public bool TLS_ECDHE_PSK_WITH_AES_128_CCM_SHA256 { get; set; }
    public bool TLS_ECDHE_PSK_WITH_AES_128_CCM_8_SHA256 { get; set; }
    public bool TLS_ECDHE_PSK_WITH_AES_256_GCM_SHA384 { get; set; }
    public bool TLS_ECDHE_PSK_WITH_AES_128_GCM_SHA256 { get; set; }
    /// <summary>
    /// Every suite ending in CHACHA20_POLY1305_SHA256 uses the same AEAD cipher and differs only in
    /// key exchange and authentication. Each auto-property has its own backing field, so setting
    /// one of these flags leaves the others unchanged.
    /// </summary>
    public bool TLS_RSA_PSK_WITH_CHACHA20_POLY1305_SHA256 { get; set; }
    public bool TLS_DHE_PSK_WITH_CHACHA20_POLY1305_SHA256 { get; set; }
    public bool TLS_ECDHE_PSK_WITH_CHACHA20_POLY1305_SHA256 { get; set; }
    public bool TLS_PSK_WITH_CHACHA20_POLY1305_SHA256 { get; set; }
    public bool TLS_DHE_RSA_WITH_CHACHA20_POLY1305_SHA256 { get; set; }
    public bool TLS_ECDHE_ECDSA_WITH_CHACHA20_POLY1305_SHA256 { get; set; }
    public bool TLS_ECDHE_RSA_WITH_CHACHA20_POLY1305_SHA256 { get; set; }
    /// <summary>
    /// Like the GCM and CCM suites around them, these carry a hash suffix: the 256-bit variants
    /// pair with SHA384 and the 128-bit variants with SHA256.
    /// </summary>
    public bool TLS_ECCPWD_WITH_AES_256_CCM_SHA384 { get; set; }
    public bool TLS_ECCPWD_WITH_AES_128_CCM_SHA256 { get; set; }
    public bool TLS_ECCPWD_WITH_AES_256_GCM_SHA384 { get; set; }
    public bool TLS_ECCPWD_WITH_AES_128_GCM_SHA256 { get; set; }
    /// <summary>
    /// From here on, the CCM names drop the hash suffix. In the standard naming, these suites use
    /// SHA-256 for the handshake whatever the key size. AES_256_CCM and AES_128_CCM therefore
    /// differ only in key length, and CCM_8 differs only in tag length.
    /// </summary>
    public bool TLS_ECDHE_ECDSA_WITH_AES_256_CCM_8 { get; set; }
    public bool TLS_ECDHE_ECDSA_WITH_AES_128_CCM_8 { get; set; }
    public bool TLS_ECDHE_ECDSA_WITH_AES_256_CCM { get; set; }
    public bool TLS_ECDHE_ECDSA_WITH_AES_128_CCM { get; set; }
    /// <summary>
    /// The two PSK_DHE names put their parts in a different order from the DHE_PSK names a few
    /// lines below. They are distinct properties, so code that sets one leaves the other as it was.
    /// </summary>
    public bool TLS_PSK_DHE_WITH_AES_256_CCM_8 { get; set; }
    public bool TLS_PSK_DHE_WITH_AES_128_CCM_8 { get; set; }
    /// <summary>
    /// Plain PSK suites derive keys from the pre-shared key alone, with no Diffie-Hellman step and
    /// no certificate.
    /// </summary>
    public bool TLS_PSK_WITH_AES_256_CCM_8 { get; set; }
    public bool TLS_PSK_WITH_AES_128_CCM_8 { get; set; }
    public bool TLS_DHE_PSK_WITH_AES_256_CCM { get; set; }
    public bool TLS_DHE_PSK_WITH_AES_128_CCM { get; set; }
    public bool TLS_PSK_WITH_AES_256_CCM { get; set; }
    public bool TLS_PSK_WITH_AES_128_CCM { get; set; }
    public bool TLS_DHE_RSA_WITH_AES_256_CCM_8 { get; set; }
    public bool TLS_DHE_RSA_WITH_AES_128_CCM_8 { get; set; }
    public bool TLS_RSA_WITH_AES_256_CCM_8 { get; set; }
    public bool TLS_RSA_WITH_AES_128_CCM_8 { get; set; }
    public bool TLS_DHE_RSA_WITH_AES_256_CCM { get; set; }
    public bool TLS_DHE_RSA_WITH_AES_128_CCM { get; set; }
    public bool TLS_RSA_WITH_AES_256_CCM { get; set; }
    public bool TLS_RSA_WITH_AES_128_CCM { get; set; }
    /// <summary>
    /// In CBC suites, the named hash is also the HMAC that authenticates each record. In the GCM
    /// suites further down, the cipher mode authenticates records itself and the hash serves only
    /// the handshake.
    /// </summary>
    public bool TLS_ECDHE_PSK_WITH_CAMELLIA_256_CBC_SHA384 { get; set; }
    public bool TLS_ECDHE_PSK_WITH_CAMELLIA_128_CBC_SHA256 { get; set; }
    public bool TLS_RSA_PSK_WITH_CAMELLIA_256_CBC_SHA384 { get; set; }
    public bool TLS_RSA_PSK_WITH_CAMELLIA_128_CBC_SHA256 { get; set; }
    public bool TLS_DHE_PSK_WITH_CAMELLIA_256_CBC_SHA384 { get; set; }
    public bool TLS_DHE_PSK_WITH_CAMELLIA_128_CBC_SHA256 { get; set; }
    public bool TLS_PSK_WITH_CAMELLIA_256_CBC_SHA384 { get; set; }
    public bool TLS_PSK_WITH_CAMELLIA_128_CBC_SHA256 { get; set; }
    /// <summary>
    /// Camellia GCM suites come in pairs per key exchange: first 256-bit with SHA384, then 128-bit
    /// with SHA256. The ARIA GCM and AES GCM blocks later on follow the same pairing.
    /// </summary>
    public bool TLS_RSA_PSK_WITH_CAMELLIA_256_GCM_SHA384 { get; set; }
    public bool TLS_RSA_PSK_WITH_CAMELLIA_128_GCM_SHA256 { get; set; }
    public bool TLS_DHE_PSK_WITH_CAMELLIA_256_GCM_SHA384 { get; set; }
    public bool TLS_DHE_PSK_WITH_CAMELLIA_128_GCM_SHA256 { get; set; }
    public bool TLS_PSK_WITH_CAMELLIA_256_GCM_SHA384 { get; set; }
    public bool TLS_PSK_WITH_CAMELLIA_128_GCM_SHA256 { get; set; }
    /// <summary>
    /// ECDH or DH without a trailing E means the key-agreement key comes statically from the
    /// certificate, so there is no forward secrecy. ECDHE and DHE generate fresh keys for each
    /// handshake. Static and ephemeral forms are always separate flags.
    /// </summary>
    public bool TLS_ECDH_RSA_WITH_CAMELLIA_256_GCM_SHA384 { get; set; }
    public bool TLS_ECDH_RSA_WITH_CAMELLIA_128_GCM_SHA256 { get; set; }
    public bool TLS_ECDHE_RSA_WITH_CAMELLIA_256_GCM_SHA384 { get; set; }
    public bool TLS_ECDHE_RSA_WITH_CAMELLIA_128_GCM_SHA256 { get; set; }
    public bool TLS_ECDH_ECDSA_WITH_CAMELLIA_256_GCM_SHA384 { get; set; }
    public bool TLS_ECDH_ECDSA_WITH_CAMELLIA_128_GCM_SHA256 { get; set; }
    public bool TLS_ECDHE_ECDSA_WITH_CAMELLIA_256_GCM_SHA384 { get; set; }
    public bool TLS_ECDHE_ECDSA_WITH_CAMELLIA_128_GCM_SHA256 { get; set; }
    /// <summary>
    /// In the standard naming, DH_anon suites run a Diffie-Hellman exchange that authenticates
    /// neither side.
    /// </summary>
    public bool TLS_DH_anon_WITH_CAMELLIA_256_GCM_SHA384 { get; set; }
    public bool TLS_DH_anon_WITH_CAMELLIA_128_GCM_SHA256 { get; set; }
    public bool TLS_DH_DSS_WITH_CAMELLIA_256_GCM_SHA384 { get; set; }
    public bool TLS_DH_DSS_WITH_CAMELLIA_128_GCM_SHA256 { get; set; }
    public bool TLS_DHE_DSS_WITH_CAMELLIA_256_GCM_SHA384 { get; set; }
    public bool TLS_DHE_DSS_WITH_CAMELLIA_128_GCM_SHA256 { get; set; }
    public bool TLS_DH_RSA_WITH_CAMELLIA_256_GCM_SHA384 { get; set; }
    public bool TLS_DH_RSA_WITH_CAMELLIA_128_GCM_SHA256 { get; set; }
    public bool TLS_DHE_RSA_WITH_CAMELLIA_256_GCM_SHA384 { get; set; }
    public bool TLS_DHE_RSA_WITH_CAMELLIA_128_GCM_SHA256 { get; set; }
    public bool TLS_RSA_WITH_CAMELLIA_256_GCM_SHA384 { get; set; }
    public bool TLS_RSA_WITH_CAMELLIA_128_GCM_SHA256 { get; set; }
    public bool TLS_ECDH_RSA_WITH_CAMELLIA_256_CBC_SHA384 { get; set; }
    public bool TLS_ECDH_RSA_WITH_CAMELLIA_128_CBC_SHA256 { get; set; }
    public bool TLS_ECDHE_RSA_WITH_CAMELLIA_256_CBC_SHA384 { get; set; }
    public bool TLS_ECDHE_RSA_WITH_CAMELLIA_128_CBC_SHA256 { get; set; }
    public bool TLS_ECDH_ECDSA_WITH_CAMELLIA_256_CBC_SHA384 { get; set; }
    public bool TLS_ECDH_ECDSA_WITH_CAMELLIA_128_CBC_SHA256 { get; set; }
    public bool TLS_ECDHE_ECDSA_WITH_CAMELLIA_256_CBC_SHA384 { get; set; }
    public bool TLS_ECDHE_ECDSA_WITH_CAMELLIA_128_CBC_SHA256 { get; set; }
    /// <summary>
    /// The ARIA suites use the same layout as the Camellia ones. They start with ECDHE_PSK in CBC
    /// mode, go on to the PSK variants in GCM and CBC, and then cover the certificate-based
    /// exchanges.
    /// </summary>
    public bool TLS_ECDHE_PSK_WITH_ARIA_256_CBC_SHA384 { get; set; }
    public bool TLS_ECDHE_PSK_WITH_ARIA_128_CBC_SHA256 { get; set; }
    public bool TLS_RSA_PSK_WITH_ARIA_256_GCM_SHA384 { get; set; }
    public bool TLS_RSA_PSK_WITH_ARIA_128_GCM_SHA256 { get; set; }
    public bool TLS_DHE_PSK_WITH_ARIA_256_GCM_SHA384 { get; set; }
    public bool TLS_DHE_PSK_WITH_ARIA_128_GCM_SHA256 { get; set; }
    public bool TLS_PSK_WITH_ARIA_256_GCM_SHA384 { get; set; }
    public bool TLS_PSK_WITH_ARIA_128_GCM_SHA256 { get; set; }
    public bool TLS_RSA_PSK_WITH_ARIA_256_CBC_SHA384 { get; set; }
    public bool TLS_RSA_PSK_WITH_ARIA_128_CBC_SHA256 { get; set; }
    public bool TLS_DHE_PSK_WITH_ARIA_256_CBC_SHA384 { get; set; }
    public bool TLS_DHE_PSK_WITH_ARIA_128_CBC_SHA256 { get; set; }
    public bool TLS_PSK_WITH_ARIA_256_CBC_SHA384 { get; set; }
    public bool TLS_PSK_WITH_ARIA_128_CBC_SHA256 { get; set; }
    public bool TLS_ECDH_RSA_WITH_ARIA_256_GCM_SHA384 { get; set; }
    public bool TLS_ECDH_RSA_WITH_ARIA_128_GCM_SHA256 { get; set; }
    public bool TLS_ECDHE_RSA_WITH_ARIA_256_GCM_SHA384 { get; set; }
    public bool TLS_ECDHE_RSA_WITH_ARIA_128_GCM_SHA256 { get; set; }
    public bool TLS_ECDH_ECDSA_WITH_ARIA_256_GCM_SHA384 { get; set; }
    public bool TLS_ECDH_ECDSA_WITH_ARIA_128_GCM_SHA256 { get; set; }
    public bool TLS_ECDHE_ECDSA_WITH_ARIA_256_GCM_SHA384 { get; set; }
    public bool TLS_ECDHE_ECDSA_WITH_ARIA_128_GCM_SHA256 { get; set; }
    public bool TLS_DH_anon_WITH_ARIA_256_GCM_SHA384 { get; set; }
    public bool TLS_DH_anon_WITH_ARIA_128_GCM_SHA256 { get; set; }
    public bool TLS_DH_DSS_WITH_ARIA_256_GCM_SHA384 { get; set; }
    public bool TLS_DH_DSS_WITH_ARIA_128_GCM_SHA256 { get; set; }
    public bool TLS_DHE_DSS_WITH_ARIA_256_GCM_SHA384 { get; set; }
    public bool TLS_DHE_DSS_WITH_ARIA_128_GCM_SHA256 { get; set; }
    public bool TLS_DH_RSA_WITH_ARIA_256_GCM_SHA384 { get; set; }
    public bool TLS_DH_RSA_WITH_ARIA_128_GCM_SHA256 { get; set; }
    public bool TLS_DHE_RSA_WITH_ARIA_256_GCM_SHA384 { get; set; }
    public bool TLS_DHE_RSA_WITH_ARIA_128_GCM_SHA256 { get; set; }
    public bool TLS_RSA_WITH_ARIA_256_GCM_SHA384 { get; set; }
    public bool TLS_RSA_WITH_ARIA_128_GCM_SHA256 { get; set; }
    public bool TLS_ECDH_RSA_WITH_ARIA_256_CBC_SHA384 { get; set; }
    public bool TLS_ECDH_RSA_WITH_ARIA_128_CBC_SHA256 { get; set; }
    public bool TLS_ECDHE_RSA_WITH_ARIA_256_CBC_SHA384 { get; set; }
    public bool TLS_ECDHE_RSA_WITH_ARIA_128_CBC_SHA256 { get; set; }
    public bool TLS_ECDH_ECDSA_WITH_ARIA_256_CBC_SHA384 { get; set; }
    public bool TLS_ECDH_ECDSA_WITH_ARIA_128_CBC_SHA256 { get; set; }
    public bool TLS_ECDHE_ECDSA_WITH_ARIA_256_CBC_SHA384 { get; set; }
    public bool TLS_ECDHE_ECDSA_WITH_ARIA_128_CBC_SHA256 { get; set; }
    public bool TLS_DH_anon_WITH_ARIA_256_CBC_SHA384 { get; set; }
    public bool TLS_DH_anon_WITH_ARIA_128_CBC_SHA256 { get; set; }
    public bool TLS_DHE_RSA_WITH_ARIA_256_CBC_SHA384 { get; set; }
    public bool TLS_DHE_RSA_WITH_ARIA_128_CBC_SHA256 { get; set; }
    public bool TLS_DHE_DSS_WITH_ARIA_256_CBC_SHA384 { get; set; }
    public bool TLS_DHE_DSS_WITH_ARIA_128_CBC_SHA256 { get; set; }
    public bool TLS_DH_RSA_WITH_ARIA_256_CBC_SHA384 { get; set; }
    public bool TLS_DH_RSA_WITH_ARIA_128_CBC_SHA256 { get; set; }
    public bool TLS_DH_DSS_WITH_ARIA_256_CBC_SHA384 { get; set; }
    public bool TLS_DH_DSS_WITH_ARIA_128_CBC_SHA256 { get; set; }
    public bool TLS_RSA_WITH_ARIA_256_CBC_SHA384 { get; set; }
    public bool TLS_RSA_WITH_ARIA_128_CBC_SHA256 { get; set; }
    /// <summary>
    /// NULL in the cipher position means records are authenticated by the named hash but not
    /// encrypted. With TLS_ECDHE_PSK_WITH_NULL_SHA384 set, for example, record contents travel
    /// readable but integrity-checked.
    /// </summary>
    public bool TLS_ECDHE_PSK_WITH_NULL_SHA384 { get; set; }
    public bool TLS_ECDHE_PSK_WITH_NULL_SHA256 { get; set; }
    public bool TLS_ECDHE_PSK_WITH_NULL_SHA { get; set; }
    public bool TLS_ECDHE_PSK_WITH_AES_256_CBC_SHA384 { get; set; }
    public bool TLS_ECDHE_PSK_WITH_AES_128_CBC_SHA256 { get; set; }
    public bool TLS_ECDHE_PSK_WITH_AES_256_CBC_SHA { get; set; }
    public bool TLS_ECDHE_PSK_WITH_AES_128_CBC_SHA { get; set; }
    /// <summary>
    /// 3DES_EDE is triple DES in encrypt-decrypt-encrypt form, and RC4_128 is a stream cipher with
    /// a 128-bit key. Like every flag here, these are plain bools, and nothing in this class ties
    /// them to a protocol version.
    /// </summary>
    public bool TLS_ECDHE_PSK_WITH_3DES_EDE_CBC_SHA { get; set; }
    public bool TLS_ECDHE_PSK_WITH_RC4_128_SHA { get; set; }
    public bool TLS_ECDH_RSA_WITH_AES_256_GCM_SHA384 { get; set; }
    public bool TLS_ECDH_RSA_WITH_AES_128_GCM_SHA256 { get; set; }
    /// <summary>
    /// As a worked example, TLS_ECDHE_RSA_WITH_AES_128_GCM_SHA256 reads as ECDHE key exchange, RSA
    /// signature authentication, AES with a 128-bit key in GCM mode, and SHA-256 as the handshake
    /// hash.
    /// </summary>
    public bool TLS_ECDHE_RSA_WITH_AES_256_GCM_SHA384 { get; set; }
    public bool TLS_ECDHE_RSA_WITH_AES_128_GCM_SHA256 { get; set; }
    public bool TLS_ECDH_ECDSA_WITH_AES_256_GCM_SHA384 { get; set; }
    public bool TLS_ECDH_ECDSA_WITH_AES_128_GCM_SHA256 { get; set; }
    public bool TLS_ECDHE_ECDSA_WITH_AES_256_GCM_SHA384 { get; set; }
    public bool TLS_ECDHE_ECDSA_WITH_AES_128_GCM_SHA256 { get; set; }
    public bool TLS_ECDH_RSA_WITH_AES_256_CBC_SHA384 { get; set; }
    public bool TLS_ECDH_RSA_WITH_AES_128_CBC_SHA256 { get; set; }
    public bool TLS_ECDHE_RSA_WITH_AES_256_CBC_SHA384 { get; set; }
    public bool TLS_ECDHE_RSA_WITH_AES_128_CBC_SHA256 { get; set; }
    public bool TLS_ECDH_ECDSA_WITH_AES_256_CBC_SHA384 { get; set; }
    public bool TLS_ECDH_ECDSA_WITH_AES_128_CBC_SHA256 { get; set; }
    public bool TLS_ECDHE_ECDSA_WITH_AES_256_CBC_SHA384 { get; set; }
    public bool TLS_ECDHE_ECDSA_WITH_AES_128_CBC_SHA256 { get; set; }
    /// <summary>
    /// SRP suites derive keys from a password. SRP_SHA alone uses no certificate, while SRP_SHA_RSA
    /// and SRP_SHA_DSS add server authentication with the named signature algorithm.
    /// </summary>
    public bool TLS_SRP_SHA_DSS_WITH_AES_256_CBC_SHA { get; set; }
    public bool TLS_SRP_SHA_RSA_WITH_AES_256_CBC_SHA { get; set; }
    public bool TLS_SRP_SHA_WITH_AES_256_CBC_SHA { get; set; }
    public bool TLS_SRP_SHA_DSS_WITH_AES_128_CBC_SHA { get; set; }
    public bool TLS_SRP_SHA_RSA_WITH_AES_128_CBC_SHA { get; set; }
    public bool TLS_SRP_SHA_WITH_AES_128_CBC_SHA { get; set; }
    public bool TLS_SRP_SHA_DSS_WITH_3DES_EDE_CBC_SHA { get; set; }
    public bool TLS_SRP_SHA_RSA_WITH_3DES_EDE_CBC_SHA { get; set; }
    public bool TLS_SRP_SHA_WITH_3DES_EDE_CBC_SHA { get; set; }
    /// <summary>
    /// A bare _SHA suffix means records are authenticated with HMAC-SHA1, unlike the SHA256 and
    /// SHA384 suffixes above. ECDH_anon, like DH_anon, authenticates neither side.
    /// </summary>
    public bool TLS_ECDH_anon_WITH_AES_256_CBC_SHA { get; set; }
    public bool TLS_ECDH_anon_WITH_AES_128_CBC_SHA { get; set; }
    public bool TLS_ECDH_anon_WITH_3DES_EDE_CBC_SHA { get; set; }
    public bool TLS_ECDH_anon_WITH_RC4_128_SHA { get; set; }
    public bool TLS_ECDH_anon_WITH_NULL_SHA { get; set; }
    /// <summary>
    /// In ECDHE_RSA and ECDHE_ECDSA names, the second part is the signature algorithm the server
    /// uses to sign its ephemeral key.
    /// </summary>
    public bool TLS_ECDHE_RSA_WITH_AES_256_CBC_SHA { get; set; }
    public bool TLS_ECDHE_RSA_WITH_AES_128_CBC_SHA { get; set; }
    public bool TLS_ECDHE_RSA_WITH_3DES_EDE_CBC_SHA { get; set; }
    public bool TLS_ECDHE_RSA_WITH_RC4_128_SHA { get; set; }
    public bool TLS_ECDHE_RSA_WITH_NULL_SHA { get; set; }
    public bool TLS_ECDH_RSA_WITH_AES_256_CBC_SHA { get; set; }
    public bool TLS_ECDH_RSA_WITH_AES_128_CBC_SHA { get; set; }
    public bool TLS_ECDH_RSA_WITH_3DES_EDE_CBC_SHA { get; set; }
    public bool TLS_ECDH_RSA_WITH_RC4_128_SHA { get; set; }
    public bool TLS_ECDH_RSA_WITH_NULL_SHA { get; set; }
    public bool TLS_ECDHE_ECDSA_WITH_AES_256_CBC_SHA { get; set; }
    public bool TLS_ECDHE_ECDSA_WITH_AES_128_CBC_SHA { get; set; }
    public bool TLS_ECDHE_ECDSA_WITH_3DES_EDE_CBC_SHA { get; set; }
    public bool TLS_ECDHE_ECDSA_WITH_RC4_128_SHA { get; set; }
    public bool TLS_ECDHE_ECDSA_WITH_NULL_SHA { get; set; }
    public bool TLS_ECDH_ECDSA_WITH_AES_256_CBC_SHA { get; set; }
    public bool TLS_ECDH_ECDSA_WITH_AES_128_CBC_SHA { get; set; }
    public bool TLS_ECDH_ECDSA_WITH_3DES_EDE_CBC_SHA { get; set; }
    public bool TLS_ECDH_ECDSA_WITH_RC4_128_SHA { get; set; }
    public bool TLS_ECDH_ECDSA_WITH_NULL_SHA { get; set; }
    /// <summary>
    /// These five names have no key-exchange or authentication part, because in TLS 1.3 those are
    /// negotiated separately from the suite. The suite fixes only the AEAD cipher and the hash used
    /// for key derivation.
    /// </summary>
    public bool TLS_AES_128_CCM_8_SHA256 { get; set; }
    public bool TLS_AES_128_CCM_SHA256 { get; set; }
    public bool TLS_CHACHA20_POLY1305_SHA256 { get; set; }
    public bool TLS_AES_256_GCM_SHA384 { get; set; }
    public bool TLS_AES_128_GCM_SHA256 { get; set; }
    /// <summary>
    /// In this Camellia CBC block, the 256-bit variants also use SHA256. So key length and hash are
    /// not paired the same way in every block, and a flag has to be matched by its full name.
    /// </summary>
    public bool TLS_DH_anon_WITH_CAMELLIA_256_CBC_SHA256 { get; set; }
    public bool TLS_DHE_RSA_WITH_CAMELLIA_256_CBC_SHA256 { get; set; }
    public bool TLS_DHE_DSS_WITH_CAMELLIA_256_CBC_SHA256 { get; set; }
    public bool TLS_DH_RSA_WITH_CAMELLIA_256_CBC_SHA256 { get; set; }
    public bool TLS_DH_DSS_WITH_CAMELLIA_256_CBC_SHA256 { get; set; }
    public bool TLS_RSA_WITH_CAMELLIA_256_CBC_SHA256 { get; set; }
    public bool TLS_DH_anon_WITH_CAMELLIA_128_CBC_SHA256 { get; set; }
    public bool TLS_DHE_RSA_WITH_CAMELLIA_128_CBC_SHA256 { get; set; }
    public bool TLS_DHE_DSS_WITH_CAMELLIA_128_CBC_SHA256 { get; set; }
    public bool TLS_DH_RSA_WITH_CAMELLIA_128_CBC_SHA256 { get; set; }
    public bool TLS_DH_DSS_WITH_CAMELLIA_128_CBC_SHA256 { get; set; }
    public bool TLS_RSA_WITH_CAMELLIA_128_CBC_SHA256 { get; set; }
    /// <summary>
    /// RSA_PSK authenticates the server with an RSA certificate and mixes in the pre-shared key.
    /// DHE_PSK adds an ephemeral Diffie-Hellman exchange, and plain PSK relies on the shared key
    /// alone.
    /// </summary>
    public bool TLS_RSA_PSK_WITH_NULL_SHA384 { get; set; }
    public bool TLS_RSA_PSK_WITH_NULL_SHA256 { get; set; }
    public bool TLS_RSA_PSK_WITH_AES_256_CBC_SHA384 { get; set; }
    public bool TLS_RSA_PSK_WITH_AES_128_CBC_SHA256 { get; set; }
    public bool TLS_DHE_PSK_WITH_NULL_SHA384 { get; set; }
    public bool TLS_DHE_PSK_WITH_NULL_SHA256 { get; set; }
    public bool TLS_DHE_PSK_WITH_AES_256_CBC_SHA384 { get; set; }
    public bool TLS_DHE_PSK_WITH_AES_128_CBC_SHA256 { get; set; }
    public bool TLS_PSK_WITH_NULL_SHA384 { get; set; }
    public bool TLS_PSK_WITH_NULL_SHA256 { get; set; }
    public bool TLS_PSK_WITH_AES_256_CBC_SHA384 { get; set; }
    public bool TLS_PSK_WITH_AES_128_CBC_SHA256 { get; set; }
    public bool TLS_RSA_PSK_WITH_AES_256_GCM_SHA384 { get; set; }
    public bool TLS_RSA_PSK_WITH_AES_128_GCM_SHA256 { get; set; }
    public bool TLS_DHE_PSK_WITH_AES_256_GCM_SHA384 { get; set; }
    public bool TLS_DHE_PSK_WITH_AES_128_GCM_SHA256 { get; set; }
    public bool TLS_PSK_WITH_AES_256_GCM_SHA384 { get; set; }
    public bool TLS_PSK_WITH_AES_128_GCM_SHA256 { get; set; }
    public bool TLS_DH_anon_WITH_AES_256_GCM_SHA384 { get; set; }
    public bool TLS_DH_anon_WITH_AES_128_GCM_SHA256 { get; set; }
    public bool TLS_DH_DSS_WITH_AES_256_GCM_SHA384 { get; set; }
    public bool TLS_DH_DSS_WITH_AES_128_GCM_SHA256 { get; set; }
    public bool TLS_DHE_DSS_WITH_AES_256_GCM_SHA384 { get; set; }
    public bool TLS_DHE_DSS_WITH_AES_128_GCM_SHA256 { get; set; }
    public bool TLS_DH_RSA_WITH_AES_256_GCM_SHA384 { get; set; }
    public bool TLS_DH_RSA_WITH_AES_128_GCM_SHA256 { get; set; }
    public bool TLS_DHE_RSA_WITH_AES_256_GCM_SHA384 { get; set; }
    public bool TLS_DHE_RSA_WITH_AES_128_GCM_SHA256 { get; set; }
    public bool TLS_RSA_WITH_AES_256_GCM_SHA384 { get; set; }
    public bool TLS_RSA_WITH_AES_128_GCM_SHA256 { get; set; }
    /// <summary>
    /// SEED suites appear only in CBC mode with the SHA-1 suffix, one flag for each key exchange
    /// from DH_anon through RSA.
    /// </summary>
    public bool TLS_DH_anon_WITH_SEED_CBC_SHA { get; set; }
    public bool TLS_DHE_RSA_WITH_SEED_CBC_SHA { get; set; }
    public bool TLS_DHE_DSS_WITH_SEED_CBC_SHA { get; set; }
    public bool TLS_DH_RSA_WITH_SEED_CBC_SHA { get; set; }
    public bool TLS_DH_DSS_WITH_SEED_CBC_SHA { get; set; }
    public bool TLS_RSA_WITH_SEED_CBC_SHA { get; set; }
    /// <summary>
    /// These are PSK-family suites with a bare _SHA suffix, covering AES, 3DES and RC4 in the same
    /// RSA_PSK, DHE_PSK and PSK order as the SHA256 block above.
    /// </summary>
    public bool TLS_RSA_PSK_WITH_AES_256_CBC_SHA { get; set; }
    public bool TLS_RSA_PSK_WITH_AES_128_CBC_SHA { get; set; }
    public bool TLS_RSA_PSK_WITH_3DES_EDE_CBC_SHA { get; set; }
    public bool TLS_RSA_PSK_WITH_RC4_128_SHA { get; set; }
    public bool TLS_DHE_PSK_WITH_AES_256_CBC_SHA { get; set; }
    public bool TLS_DHE_PSK_WITH_AES_128_CBC_SHA { get; set; }
    public bool TLS_DHE_PSK_WITH_3DES_EDE_CBC_SHA { get; set; }
    public bool TLS_DHE_PSK_WITH_RC4_128_SHA { get; set; }
    public bool TLS_PSK_WITH_AES_256_CBC_SHA { get; set; }
    public bool TLS_PSK_WITH_AES_128_CBC_SHA { get; set; }
    public bool TLS_PSK_WITH_3DES_EDE_CBC_SHA { get; set; }
    public bool TLS_PSK_WITH_RC4_128_SHA { get; set; }
    public bool TLS_DH_anon_WITH_CAMELLIA_256_CBC_SHA { get; set; }
    public bool TLS_DHE_RSA_WITH_CAMELLIA_256_CBC_SHA { get; set; }
    public bool TLS_DHE_DSS_WITH_CAMELLIA_256_CBC_SHA { get; set; }
    public bool TLS_DH_RSA_WITH_CAMELLIA_256_CBC_SHA { get; set; }
    public bool TLS_DH_DSS_WITH_CAMELLIA_256_CBC_SHA { get; set; }
    public bool TLS_RSA_WITH_CAMELLIA_256_CBC_SHA { get; set; }
    /// <summary>
    /// These are AES CBC suites with SHA256 record authentication, one flag for each key size and
    /// key exchange. The remaining 128-bit variants appear a few lines further down.
    /// </summary>
    public bool TLS_DH_anon_WITH_AES_256_CBC_SHA256 { get; set; }
    public bool TLS_DH_anon_WITH_AES_128_CBC_SHA256 { get; set; }
    public bool TLS_DHE_RSA_WITH_AES_256_CBC_SHA256 { get; set; }
    public bool TLS_DHE_DSS_WITH_AES_256_CBC_SHA256 { get; set; }
    public bool TLS_DH_RSA_WITH_AES_256_CBC_SHA256 { get; set; }
    public bool TLS_DH_DSS_WITH_AES_256_CBC_SHA256 { get; set; }
    public bool TLS_DHE_RSA_WITH_AES_128_CBC_SHA256 { get; set; }
    public bool TLS_DH_anon_WITH_CAMELLIA_128_CBC_SHA { get; set; }
    public bool TLS_DHE_RSA_WITH_CAMELLIA_128_CBC_SHA { get; set; }
    public bool TLS_DHE_DSS_WITH_CAMELLIA_128_CBC_SHA { get; set; }
    public bool TLS_DH_RSA_WITH_CAMELLIA_128_CBC_SHA { get; set; }
    public bool TLS_DH_DSS_WITH_CAMELLIA_128_CBC_SHA { get; set; }
    public bool TLS_RSA_WITH_CAMELLIA_128_CBC_SHA { get; set; }
    public bool TLS_DHE_DSS_WITH_AES_128_CBC_SHA256 { get; set; }
    public bool TLS_DH_RSA_WITH_AES_128_CBC_SHA256 { get; set; }
    public bool TLS_DH_DSS_WITH_AES_128_CBC_SHA256 { get; set; }
    public bool TLS_RSA_WITH_AES_256_CBC_SHA256 { get; set; }

    public bool TLS_RSA_WITH_AES_128_CBC_SHA256 { get; set; }
    /// <summary>
    /// TLS_RSA_WITH_NULL_SHA256 still runs the RSA exchange and the SHA256 HMAC, so records get
    /// integrity protection only, with no encryption.
    /// </summary>
    public bool TLS_RSA_WITH_NULL_SHA256 { get; set; }
    public bool TLS_DH_anon_WITH_AES_256_CBC_SHA { get; set; }
    public bool TLS_DHE_RSA_WITH_AES_256_CBC_SHA { get; set; }
    public bool TLS_DHE_DSS_WITH_AES_256_CBC_SHA { get; set; }
    public bool TLS_DH_RSA_WITH_AES_256_CBC_SHA { get; set; }
    public bool TLS_DH_DSS_WITH_AES_256_CBC_SHA { get; set; }
    public bool TLS_RSA_WITH_AES_256_CBC_SHA { get; set; }
    public bool TLS_DH_anon_WITH_AES_128_CBC_SHA { get; set; }
    public bool TLS_DHE_RSA_WITH_AES_128_CBC_SHA { get; set; }
    public bool TLS_DHE_DSS_WITH_AES_128_CBC_SHA { get; set; }
    public bool TLS_DH_RSA_WITH_AES_128_CBC_SHA { get; set; }
    public bool TLS_DH_DSS_WITH_AES_128_CBC_SHA { get; set; }
    public bool TLS_RSA_WITH_AES_128_CBC_SHA { get; set; }
    /// <summary>
    /// These NULL suites pair a pre-shared key with HMAC-SHA1 and no encryption.
    /// </summary>
    public bool TLS_RSA_PSK_WITH_NULL_SHA { get; set; }
    public bool TLS_DHE_PSK_WITH_NULL_SHA { get; set; }
    public bool TLS_PSK_WITH_NULL_SHA { get; set; }
    /// <summary>
    /// EXPORT marks the reduced-key variants; the _40 in each name means a 40-bit secret key. KRB5
    /// suites authenticate through Kerberos tickets instead of certificates.
    /// </summary>
    public bool TLS_KRB5_EXPORT_WITH_RC4_40_MD5 { get; set; }
    public bool TLS_KRB5_EXPORT_WITH_RC2_CBC_40_MD5 { get; set; }
    public bool TLS_KRB5_EXPORT_WITH_DES_CBC_40_MD5 { get; set; }
    public bool TLS_KRB5_EXPORT_WITH_RC4_40_SHA { get; set; }
    public bool TLS_KRB5_EXPORT_WITH_RC2_CBC_40_SHA { get; set; }
    public bool TLS_KRB5_EXPORT_WITH_DES_CBC_40_SHA { get; set; }
    /// <summary>
    /// Non-export KRB5 suites come in MD5 and SHA pairs for the same cipher, so setting
    /// TLS_KRB5_WITH_RC4_128_SHA does not also set TLS_KRB5_WITH_RC4_128_MD5.
    /// </summary>
    public bool TLS_KRB5_WITH_IDEA_CBC_MD5 { get; set; }
    public bool TLS_KRB5_WITH_RC4_128_MD5 { get; set; }
    public bool TLS_KRB5_WITH_3DES_EDE_CBC_MD5 { get; set; }
    public bool TLS_KRB5_WITH_DES_CBC_MD5 { get; set; }
    public bool TLS_KRB5_WITH_IDEA_CBC_SHA { get; set; }
    public bool TLS_KRB5_WITH_RC4_128_SHA { get; set; }
    public bool TLS_KRB5_WITH_3DES_EDE_CBC_SHA { get; set; }
    public bool TLS_KRB5_WITH_DES_CBC_SHA { get; set; }
    public bool TLS_DH_anon_WITH_3DES_EDE_CBC_SHA { get; set; }
    public bool TLS_DH_anon_WITH_DES_CBC_SHA { get; set; }
    public bool TLS_DH_anon_EXPORT_WITH_DES40_CBC_SHA { get; set; }
    public bool TLS_DH_anon_WITH_RC4_128_MD5 { get; set; }
    public bool TLS_DH_anon_EXPORT_WITH_RC4_40_MD5 { get; set; }
    /// <summary>
    /// Each DHE and static DH exchange here has three flags: full 3DES, single DES, then the EXPORT
    /// DES40 variant.
    /// </summary>
    public bool TLS_DHE_RSA_WITH_3DES_EDE_CBC_SHA { get; set; }
    public bool TLS_DHE_RSA_WITH_DES_CBC_SHA { get; set; }
    public bool TLS_DHE_RSA_EXPORT_WITH_DES40_CBC_SHA { get; set; }
    public bool TLS_DHE_DSS_WITH_3DES_EDE_CBC_SHA { get; set; }
    public bool TLS_DHE_DSS_WITH_DES_CBC_SHA { get; set; }
    public bool TLS_DHE_DSS_EXPORT_WITH_DES40_CBC_SHA { get; set; }
    public bool TLS_DH_RSA_WITH_3DES_EDE_CBC_SHA { get; set; }
    public bool TLS_DH_RSA_WITH_DES_CBC_SHA { get; set; }
    public bool TLS_DH_RSA_EXPORT_WITH_DES40_CBC_SHA { get; set; }
    public bool TLS_DH_DSS_WITH_3DES_EDE_CBC_SHA { get; set; }
    public bool TLS_DH_DSS_WITH_DES_CBC_SHA { get; set; }
    public bool TLS_DH_DSS_EXPORT_WITH_DES40_CBC_SHA { get; set; }
    /// <summary>
    /// Plain RSA suites use RSA both to carry the premaster secret and to authenticate the server,
    /// with no Diffie-Hellman step.
    /// </summary>
    public bool TLS_RSA_WITH_3DES_EDE_CBC_SHA { get; set; }
    public bool TLS_RSA_WITH_DES_CBC_SHA { get; set; }
    public bool TLS_RSA_EXPORT_WITH_DES40_CBC_SHA { get; set; }
    public bool TLS_RSA_WITH_IDEA_CBC_SHA { get; set; }
    public bool TLS_RSA_EXPORT_WITH_RC2_CBC_40_MD5 { get; set; }
    public bool TLS_RSA_WITH_RC4_128_SHA { get; set; }
    public bool TLS_RSA_WITH_RC4_128_MD5 { get; set; }
    public bool TLS_RSA_EXPORT_WITH_RC4_40_MD5 { get; set; }
    public bool TLS_RSA_WITH_NULL_SHA { get; set; }
    public bool TLS_RSA_WITH_NULL_MD5 { get; set; }
    /// <summary>
    /// This name has no key exchange, cipher or MAC. In the standard, it describes a connection's
    /// state before its first handshake completes, not a suite that peers negotiate.
    /// </summary>
    public bool TLS_NULL_WITH_NULL_NULL { get; set; }
}
