/*
 * Holds an application-protocol enum valued 0 to 3 and a flags enum of license types; Standard |
 * Free is 5.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model
{
    public enum SslApplicationProtocol
    {
        Default = 0,
        Http11 = 1,
        Http2 = 2,
        Http3 = 3
    }

    [Flags]
    public enum LicenseType
    {
        None = 0,
        Standard = 1,
        Professional = 2,
        Free = 4,
        Connect = 8
    }
}
