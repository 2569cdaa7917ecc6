/*
 * The context an initialization runs in. IInitializationService.InitializeAsync takes it as its
 * request payload.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;

public enum InitializationContext
{
  Installation,
  Operation,
  Test
}
