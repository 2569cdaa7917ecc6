/*
 * Two modes of full installation: standard, or verification only.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.Installation.Model;
public enum FullInstallationExecutionType
{
    Standart,
    VerificationOnly
}
