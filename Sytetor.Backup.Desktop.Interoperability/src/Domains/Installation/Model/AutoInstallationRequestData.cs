/*
 * Describes an automatic installation request by domain name, user name and execution type, and
 * turns the type into a readable name.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.Installation.Model
{
    public class AutoInstallationRequestData
    {
        public string DomainName { get; set; }

        public string UserName { get; set; }

        public FullInstallationExecutionType Type { get; set; }

        /// <summary>
        /// Only Standart and VerificationOnly have names, and any other enum value throws
        /// ArgumentOutOfRangeException when this is read.
        /// </summary>
        public string TypeName =>
            Type switch
            {
                FullInstallationExecutionType.Standart => "full automatic installation",
                FullInstallationExecutionType.VerificationOnly => "full automatic installation verification",
                _ => throw new System.ArgumentOutOfRangeException()
            };
    }
}
