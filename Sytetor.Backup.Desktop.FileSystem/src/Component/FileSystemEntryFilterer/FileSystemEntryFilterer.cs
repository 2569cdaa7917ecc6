/*
 * Narrows a queryable set of managed file system entries by the optional criteria in an options
 * object, then runs the query asynchronously and returns the results as a list. Each criterion
 * replaces the IQueryable with one more Where clause, so all conditions combine with AND and are
 * translated together when ToListAsync executes. Location, entry type, managed type, status, name
 * and path filters apply to any entry type. Extension and size filters apply only when the generic
 * type argument is a File. Two private helpers fold a set of items into a LinqKit predicate seeded
 * with false.
 */
using Autofac;
using Microsoft.EntityFrameworkCore;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Filter;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using LinqKit;

namespace Sytetor.Backup.Desktop.FileSystem.Component.FileSystemEntryFilterer
{
    /// <summary>
    /// Derives from ComponentBase with IFileSystemContext as its type argument; the filtering
    /// method works only on the query and options it is given.
    /// </summary>
    public class FileSystemEntryFilterer : ComponentBase<IFileSystemContext>, IFileSystemEntryFilterer
    {
        #region Public constructor(s)
        /// <summary>
        /// Only hands the lifetime scope to ComponentBase; the class keeps no fields of its own.
        /// </summary>
        public FileSystemEntryFilterer(ILifetimeScope lifetimeScope)
            : base(lifetimeScope)
        {
        }
        #endregion

        #region Implementation of interface member '<See cref="IFileSystemEntryFilterer.FilterFileSystemEntriesAsync{TManagedFileSystemEntry}(IQueryable{TManagedFileSystemEntry}, IFileSystemEntryFilterOptions)"/>'
        /// <summary>
        /// Apply specified <paramref name="options"/> on specified <paramref name="fileSystemEntries"/> and filter out result based on filters
        /// </summary>
        /// <typeparam name="TManagedFileSystemEntry">
        /// Type of managed file system entity
        /// </typeparam>
        /// <param name="fileSystemEntries">
        /// File system entities to filter
        /// </param>
        /// <param name="options">
        /// Options to apply on <paramref name="fileSystemEntries"/>
        /// </param>
        /// <returns>
        /// File system entities filtered based on specified <paramref name="options"/>
        /// </returns>
        public async Task<IEnumerable<ManagedFileSystemEntry>> FilterFileSystemEntriesAsync<TManagedFileSystemEntry>(IQueryable<TManagedFileSystemEntry> fileSystemEntries, IFileSystemEntryFilterOptions options) where TManagedFileSystemEntry : ManagedFileSystemEntry
        {
            #region Apply folder location filter if specified
            // The null-conditional check skips location filtering when either Location or its Path
            // is null.
            if (options.Location?.Path is not null)
            {
                if (!options.IncludeSubEntries)
                {
                    // Only the entry whose path equals the location exactly passes, e.g. location
                    // C:\Data keeps C:\Data but drops C:\Data\a.txt.
                    fileSystemEntries = fileSystemEntries.Where(entry => entry.Path == options.Location.Path);
                }
                else
                {
                    // The location itself and every entry whose path begins with the location
                    // followed by a directory separator are kept.
                    var locationPath = options.Location.Path;
                    // Appending the separator keeps siblings with a shared prefix out: on Windows,
                    // for C:\Data the prefix is C:\Data\, so C:\Data\a.txt passes while
                    // C:\DataOld\b.txt does not; a path already ending in a separator is used as
                    // is.
                    var locationPrefix = locationPath.EndsWith(System.IO.Path.DirectorySeparatorChar) ? locationPath : locationPath + System.IO.Path.DirectorySeparatorChar;
                    fileSystemEntries = fileSystemEntries.Where(entry => entry.Path == locationPath || entry.Path.StartsWith(locationPrefix));
                }
            }
            #endregion

            #region Apply entry type filter if selector is specified as filter
            if (options.EntryType != FileSystemEntryType.Any)
            {
                // Types are compared as bit masks, so an entry passes when it shares at least one
                // bit with the requested value; a requested value with several bits set accepts
                // entries matching any one of them.
                var entryTypeFilterValue = (int) options.EntryType;
                fileSystemEntries = fileSystemEntries.Where(entry => ((int)entry.Type & entryTypeFilterValue) != 0);
            }
            #endregion

            #region Apply managed entry type filter is specified & target is 'ManagedFileSystemEntry'
            // Same any-shared-bit rule as the entry type filter; the options value is cast inside
            // the lambda and read when the query is translated.
            if (options.ManagedEntryType != ManagedFileSystemEntryType.Any)
            {
                fileSystemEntries = fileSystemEntries.Where(entry => ((int)entry.ManagedType & (int)options.ManagedEntryType) != 0);
            }
            #endregion

            #region Apply monitoring status filter is specified & target is 'ManagedFileSystemEntry'
            if (options.MonitoringStatus != FileSystemEntryMonitoringStatus.Any)
            {
                // Monitoring status uses the same any-shared-bit test.
                fileSystemEntries = fileSystemEntries.Where(entry => ((int)entry.MonitoringStatus & (int)options.MonitoringStatus) != 0);
            }
            #endregion

            #region Apply persistency status filter is specified & target is 'ManagedFileSystemEntry'
            if (options.PersistencyStatus != FileSystemEntryPersistencyStatus.Any)
            {
                // Persistency status uses the same any-shared-bit test.
                fileSystemEntries = fileSystemEntries.Where(entry => ((int)entry.PersistencyStatus & (int)options.PersistencyStatus) != 0);
            }
            #endregion

            #region Apply synchronization status filter is specified & target is 'ManagedFileSystemEntry'
            if (options.SynchronizationStatus != FileSystemEntrySynchronizationStatus.Any)
            {
                // Synchronization status uses the same any-shared-bit test.
                fileSystemEntries = fileSystemEntries.Where(entry => ((int)entry.SynchronizationStatus & (int)options.SynchronizationStatus) != 0);
            }
            #endregion

            #region Apply name filter
            // An empty value array counts as no filter; names are matched whole, not as
            // substrings.
            if (options.NameFilter is not null && options.NameFilter.Value.Length > 0)
            {
                if (options.NameFilter.Mode == FilterMode.WhiteList)
                {
                    fileSystemEntries = fileSystemEntries.Where(entry => options.NameFilter.Value.Contains(entry.Name));
                }
                else
                {
                    // Any mode other than WhiteList removes the listed names.
                    fileSystemEntries = fileSystemEntries.Where(entry => !options.NameFilter.Value.Contains(entry.Name));
                }
            }
            #endregion

            #region Apply path filter | Folder(s), File(s), Drive(s) ...
            if (options.PathFilter is not null && options.PathFilter.Value.Length > 0)
            {
                if (options.PathFilter.Mode == FilterMode.WhiteList)
                {
                    if (options.IncludeSubEntries)
                    {
                        // Sorts whitelisted paths into folders and files by resolving each path's
                        // entry type; a path that resolves to neither takes no part in this
                        // branch.
                        var pathFilterValuesContainerFolder = options.PathFilter.Value.Where(pathFilter => pathFilter.ResolveFileSystemEntryType() == Interoperability.Domains.FileSystem.Model.FileSystemEntry.FileSystemEntryType.Folder).ToArray();
                        var pathFilterValuesContainerFile = options.PathFilter.Value.Where(pathFilter => pathFilter.ResolveFileSystemEntryType() == Interoperability.Domains.FileSystem.Model.FileSystemEntry.FileSystemEntryType.File).ToArray();
                        // Seeding with false makes the OR chain match nothing until a clause is
                        // added; with no folder paths, only the exact file matches below can let
                        // entries through.
                        var predicate = PredicateBuilder.False<TManagedFileSystemEntry>();
                        foreach (var folderPath in pathFilterValuesContainerFolder)
                        {
                            // Each folder adds a LIKE 'folder%' clause, so the folder and
                            // everything whose path begins with it match, e.g. C:\Docs matches
                            // C:\Docs\a.txt.
                            predicate = predicate.Or(entry => EF.Functions.Like(entry.Path, string.Format("{0}%", folderPath)));
                        }
                        // Files must match their path exactly, even when sub-entries are included.
                        predicate = predicate.Or(entry => pathFilterValuesContainerFile.Contains(entry.Path));
                        fileSystemEntries = fileSystemEntries.Where(predicate);
                    }
                    else
                    {
                        // Without sub-entries, every whitelisted path, folder or file, must equal
                        // the entry's path exactly.
                        fileSystemEntries = fileSystemEntries.Where(entry => options.PathFilter.Value.Contains(entry.Path));
                    }
                }
                else
                {
                    // Blacklisting removes only exact path matches; entries below a blacklisted
                    // folder remain whether or not sub-entries are included.
                    fileSystemEntries = fileSystemEntries.Where(entry => !options.PathFilter.Value.Contains(entry.Path));
                }
            }
            #endregion

            #region Check is target type is 'ManagedFile'
            // The check looks at the generic type argument, not at each entry, so a query typed as
            // ManagedFileSystemEntry skips the extension and size filters even when it holds
            // files.
            if (typeof(Interoperability.Domains.DataAccess.Model.File).IsAssignableFrom(typeof(TManagedFileSystemEntry)))
            {
                #region Apply extension filter if specified & only if target type is 'ManagedFile'
                if (options.ExtensionFilter is not null && options.ExtensionFilter.Value.Length > 0)
                {
                    // Each extension loses leading commas, semicolons, dots and spaces, is
                    // lowercased and gets one leading dot, e.g. " .TXT" becomes ".txt"; stored
                    // extensions are lowercased in the query, so case is ignored, and they match
                    // only if stored with their dot.
                    var extensions = options.ExtensionFilter.Value.Select(extension => string.Format(".{0}", extension.TrimStart(new char[] { ',', ';', '.', ' ' }).ToLower())).ToArray();
                    if (options.ExtensionFilter.Mode == FilterMode.WhiteList)
                    {
                        fileSystemEntries = fileSystemEntries.Where(entry => extensions.Contains(entry.Extension.ToLower()));
                    }
                    else
                    {
                        fileSystemEntries = fileSystemEntries.Where(entry => !extensions.Contains(entry.Extension.ToLower()));
                    }
                }
                #endregion

                #region Apply size filter if specified & only if target type is 'ManagedFile'
                if (options.SizeFilter is not null)
                {
                    // WhiteList with LowerBoundary keeps files whose Length is at least Value; any
                    // other boundary type keeps files whose Length is at most Value.
                    if (options.SizeFilter.Mode == FilterMode.WhiteList)
                    {
                        if (options.SizeFilter.BoundaryType == FilterNumericBoundaryType.LowerBoundary)
                        {
                            fileSystemEntries = fileSystemEntries.Where(entry => entry.Length >= options.SizeFilter.Value);
                        }
                        else
                        {
                            fileSystemEntries = fileSystemEntries.Where(entry => entry.Length <= options.SizeFilter.Value);
                        }
                    }
                    else
                    {
                        // Blacklisting swaps the comparison, but both sides stay inclusive, so
                        // with Value 100 a file of Length 100 passes in all four combinations.
                        if (options.SizeFilter.BoundaryType == FilterNumericBoundaryType.LowerBoundary)
                        {
                            fileSystemEntries = fileSystemEntries.Where(entry => entry.Length <= options.SizeFilter.Value);
                        }
                        else
                        {
                            fileSystemEntries = fileSystemEntries.Where(entry => entry.Length >= options.SizeFilter.Value);
                        }
                    }
                }
                #endregion
            }
            #endregion

            // Nothing reaches the database before this call; the whole Where chain runs as one
            // query, and the list is returned typed as entries of the base class.
            return await fileSystemEntries.ToListAsync();
        }
        #endregion

        #region Private method(s)
        /// <summary>
        /// Folds each item into a predicate seeded with false through OrWith, with a lambda that
        /// closes over the current item; an empty searchSet leaves a predicate that matches
        /// nothing.
        /// </summary>
        private Expression<Func<TQueryable, bool>> CreateOrCondition<TQueryable, TSearchItem>(IEnumerable<TSearchItem> searchSet, Func<TQueryable, TSearchItem, bool> handler)
        {
            var predicate = PredicateBuilder.False<TQueryable>();
            foreach (var searchItem in searchSet)
            {
                predicate = predicate.OrWith<TQueryable, TSearchItem>((queryable, item) => handler(queryable, searchItem));
            }
            return predicate;
        }

        /// <summary>
        /// Same fold through AndWith, also seeded with PredicateBuilder.False; an empty searchSet
        /// again leaves a predicate that matches nothing.
        /// </summary>
        private Expression<Func<TQueryable, bool>> CreateAndCondition<TQueryable, TSearchItem>(IEnumerable<TSearchItem> searchSet, Func<TQueryable, TSearchItem, bool> handler)
        {
            var predicate = PredicateBuilder.False<TQueryable>();
            foreach (var searchItem in searchSet)
            {
                predicate = predicate.AndWith<TQueryable, TSearchItem>((queryable, item) => handler(queryable, searchItem));
            }
            return predicate;
        }
        #endregion
    }
}
