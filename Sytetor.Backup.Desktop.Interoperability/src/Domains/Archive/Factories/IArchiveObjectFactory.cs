/*
 * Declares how archive code builds the event for a ready file version: operation id, data-access
 * File, version path, hash and length.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Models;
using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Archive.Factories;

public interface IArchiveObjectFactory : IObjectFactory
{
  VersionReadyEvent CreateVersionReadyEvent(string operationId, File file, string versionPath, string hash,
    long versionLenght);
}
