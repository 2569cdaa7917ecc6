/*
 * Holds the file system context on which discovery components are built, and reports whether the
 * configuration selects the MFT-based search provider. The check reads the runtime configuration
 * on every call, so a changed setting takes effect on the next call.
 */
using System;
using System.Collections.Concurrent;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using Autofac;
using AutoMapper.Execution;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Context;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component.Utility;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Enumeration;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.CloudOperations;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.OperationResult;
using Sytetor.Backup.Desktop.Interoperability.Domains.System.Model;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;
using FileInfo = System.IO.FileInfo;
using FileSystemInfo = System.IO.FileSystemInfo;

namespace Sytetor.Backup.Desktop.FileSystem.Context;

public class FileSystemContext : ContextBase<IFileSystemObjectFactory, IFileSystemMessageFactory, IFileSystemEventFactory>, IFileSystemContext
{
    public FileSystemContext(ILifetimeScope lifetimeScope) : base(lifetimeScope)
    {
    }

    /// <summary>
    /// Compares in upper case and by substring, so "mft", "Mft" or any provider name containing
    /// those letters selects MFT discovery, e.g. "UseMft" becomes "USEMFT" and returns true.
    /// </summary>
    public bool IsMftEnabled()
    {
        return Runtime.Configuration.PreferredFileSystemSearchProvider.ToUpper().Contains("MFT");
    }
}
