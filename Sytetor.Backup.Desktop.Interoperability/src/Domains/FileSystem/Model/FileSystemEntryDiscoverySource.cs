/*
 * Tells whether entries are discovered on disk or from the index.
 */
using System;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;

public enum FileSystemEntryDiscoverySource
{
    Physical,
    Index
}
