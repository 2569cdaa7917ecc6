/*
 * Result of a licensing check, paired with a provider in
 * ICommonMessageFactory.CreateLicensingInfo.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;

public enum LicensingStatus
{
  NoLicense,
  Ok,
  HasActivationRequiredLicense,
  VerificationFailed
}
