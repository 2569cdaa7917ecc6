/*
 * LicenseProviderFilter copies each LicenseProvider value. Any ORs the two single-bit flags, 0x01
 * and 0x02, which gives 3.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.Integration.Model;
[Flags]
public enum LicenseProviderFilter
{
    Any = LicenseProvider.Any,
    Sytetor = LicenseProvider.Sytetor,
    Logo = LicenseProvider.Logo
}

[Flags]
public enum LicenseProvider
{
    Any = Sytetor | Logo,
    Sytetor = 0x01,
    Logo = 0x02
}
