using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using IOPath = System.IO.Path;
using IOFile = System.IO.File;
using FileSystemMonitor = Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.FileSystemMonitor;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using System.Diagnostics.CodeAnalysis;


namespace Sytetor.Backup.Desktop.Interoperability.Extensions
{
    /// <summary>
    /// A set of files that share a name and differ by extension, each extension playing a temporary
    /// or backup role.
    /// </summary>
    public class StagedFileGroup
    {
        [SuppressMessage("ReSharper", "AssignNullToNotNullAttribute")]
        public FileGroupChangeType GetChangeType(string filePath, FileSystemMonitor.FileSystemChangeTypes fileChangeType,
            string fileExtension = null)
        {
            //**
            //** Decide on what file extension the event relates to.
            //**
            if (fileExtension == null)
                // ReSharper disable once ConditionIsAlwaysTrueOrFalse
                // ReSharper disable once HeuristicUnreachableCode
                fileExtension = IOPath.GetExtension(filePath);

            //**
            //** If the file extension is not sticky, then it doesn't even qualify for this file group.
            //** Return early.
            //**
            var found = false;
            // The key as stored replaces the event's extension, so the later dictionary lookup
            // succeeds even when the comparison style ignores case.
            foreach (var ext in FileExtensions.Keys)
                if (string.Equals(ext, fileExtension, IRuntimeInfo.PathComparisonStyleS))
                {
                    found = true;
                    fileExtension = ext;
                    break;
                }

            // ReSharper disable once InvertIf
            if (!found)
                return FileGroupChangeType.None;

            //**
            //** Check how many files in this group currently exist compared to the file association
            //** type. If 'FileName', then the files in the group must exist to continue processing.
            //**
            bool exists;
            if (FileAssociationType == FileGroupAssociationType.FileName)
                exists = FileExtensions.Count(extension => IOFile.Exists(filePath.Replace(fileExtension, extension.Key))) == FileExtensions.Count;
            else
                exists = true;

            if (!exists)
                return FileGroupChangeType.None;

            //**
            //** Basically the file name (without extension) identifies this staged file group.
            //** If a file with the same name but an extension that's considered sticky exists,
            //** but the file that is considered changed doesn't exist anymore,
            //** then the file which currently exists should be restored with the current extension.
            //**

            var member = FileExtensions[fileExtension];
            // ReSharper disable once SwitchStatementMissingSomeCases
            switch (fileChangeType)
            {
                case FileSystemMonitor.FileSystemChangeTypes.Modify:
                case FileSystemMonitor.FileSystemChangeTypes.Create:
                case FileSystemMonitor.FileSystemChangeTypes.Delete:
                    // Relies on FileGroupMemberType values lining up numerically with
                    // FileGroupChangeType.
                    return (FileGroupChangeType)member;
                case FileSystemMonitor.FileSystemChangeTypes.Rename:
                case FileSystemMonitor.FileSystemChangeTypes.Move:
                    // Renaming the temporary member is a Temporary change; renaming the persistent
                    // member changes its group properties, which is a Swap.
                    return (FileGroupChangeType)(member == FileGroupMemberType.Temporary
                        ? FileGroupChangeType.Temporary
                        : FileGroupChangeType.Swap);
                default:
                    // Change types not listed above throw instead of returning None.
                    throw new ArgumentOutOfRangeException(nameof(fileChangeType));
            }
        }

        /// <summary>
        /// Keys are the extensions in the group and values their role. The getter is read without a
        /// null check, so this must be set before GetChangeType is called.
        /// </summary>
        public Dictionary<string, FileGroupMemberType> FileExtensions { get; set; }
        public FileGroupAssociationType FileAssociationType { get; set; }

        /// <summary>
        /// Gets or sets maximum duration for which any trio must remain in tact.
        /// Basically refers to  max duration for files to be swappable at destination.
        /// If time is exceeded and at least a single file is not available, swapping of files at destination
        /// will not take place.
        /// </summary>
        /// <value>
        /// Max duration file-swap at destination remains valid.
        /// If files are not 'interpreted' by application within this period, swapping will not take place.
        /// Default value is 5 seconds
        /// </value>
        public TimeSpan MaxSwapDuration { get; set; } = TimeSpan.FromSeconds(5);
    }
}
