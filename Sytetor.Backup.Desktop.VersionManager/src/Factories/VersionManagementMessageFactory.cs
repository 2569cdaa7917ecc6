/*
 * A message factory that only binds ServiceMessageFactory to IVersionManagementMessageFactory and
 * adds no members.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.Factory;

namespace Sytetor.Backup.Desktop.VersionManager.Factories;

public class VersionManagementMessageFactory : ServiceMessageFactory, IVersionManagementMessageFactory
{
}
