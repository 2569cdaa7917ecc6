/*
 * Turns native engine calls into managed objects: it reads backup and SQL Server version metadata
 * files, groups them into chains, lists the SQL Server databases the engine reports, hashes whole
 * files, starts volume journals and opens restore streams. Each method that takes a path converts
 * it with Module1.ToNative and pins the bytes only for the native call. It treats a null native
 * result as "not found", then copies fields through a view struct into a managed object. The
 * directory methods pass every file through the matching single-file loader, drop the nulls, group
 * the rest by chain or database GUID and order each group by version.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BraleLix
{
	public partial class Helpers
	{
		/// <summary>
		/// Computed once, when Helpers is first initialized, and fixed afterwards because the field
		/// is readonly.
		/// </summary>
		public static readonly ulong cloud_transfer_size = get_cloud_transfer_size();

		/// <summary>
		/// Starts the change journal of every volume; one flag per volume tells whether it started.
		/// </summary>
		public static unsafe List<bool> InitJournals()
		{
			// The native call writes at most 26 flag bytes into this stack buffer, and the same
			// limit is passed to it as the capacity.
			byte* results = stackalloc byte[26];
			// Min caps the count at the buffer size, so the loop never reads past the 26 bytes; a
			// negative return gives an empty list.
			int count = Math.Min(Module1.alnemex_init_all_journals(results, 26), 26);
			List<bool> started = new List<bool>();
			for (int i = 0; i < count; i++)
			{
				started.Add(results[i] != 0);
			}
			return started;
		}

		/// <summary>
		/// Reads the file in 1 MiB chunks (1 &lt;&lt; 20 = 1048576 bytes) and feeds each one to a
		/// single hasher. A 2.5 MiB file gives reads of 1048576, 1048576 and 524288 bytes, then 0
		/// ends the loop; an empty file feeds nothing before End.
		/// </summary>
		public static unsafe string MeowHashEntireFile(string path)
		{
			AlnemexHasher hasher = new AlnemexHasher(ALNEMEX_HASH_TYPE.MEOW);
			byte[] buffer = new byte[1 << 20];
			using (FileStream file = System.IO.File.OpenRead(path))
			{
				int read;
				while ((read = file.Read(buffer, 0, buffer.Length)) > 0)
				{
					fixed (byte* data = buffer)
					{
						// Only the bytes just read are fed, so leftovers in the reused buffer from
						// an earlier, longer read are never hashed.
						hasher.Feed(data, (ulong)read);
					}
				}
			}
			return hasher.End();
		}

		/// <summary>
		/// The backup described by a metadata file, or null when the file is not backup metadata.
		/// </summary>
		public static unsafe BackupFile GetBackupFromPath(string metadata_path)
		{
			Backup_Metadata* metadata;
			fixed (byte* path = Module1.ToNative(metadata_path))
			{
				metadata = Module1.load_backup_metadata((sbyte*)path);
			}
			// GetChainsInDirectory relies on this null to skip files that are not backup metadata.
			if (metadata == null)
			{
				return null;
			}
			Backup_Metadata_View* view = (Backup_Metadata_View*)metadata;
			string hash = Module1.ToManaged(view->hash);
			// The one hash read from the metadata fills both hash and original_file_hash.
			BackupFile file = new BackupFile
			{
				filePath = Module1.ToManaged(view->file_path),
				backupVersion = view->version,
				sizeofBackedUpFile = view->file_size,
				localFilePath = metadata_path,
				chain_guid = Module1.ToManaged(view->chain_guid),
				hash = hash,
				original_file_hash = hash,
				journalID = view->journal_id,
				beginUSN = view->begin_usn,
				endUSN = view->end_usn,
				hash_type = view->hash_type
			};
			// The native metadata is freed only after every string has been copied into the
			// managed object, because the view points into it.
			Module1.free_backup_metadata(metadata);
			return file;
		}

		/// <summary>
		/// Groups the backup metadata files of the directory into chains, each ordered by version.
		/// </summary>
		public static BackupChain[] GetChainsInDirectory(string directory)
		{
			// Example: files for chain A at versions 2 and 1 and for chain B at version 1 give two
			// chains: A with backups [1, 2] and versionCount 2, and B with one backup.
			return Directory.EnumerateFiles(directory)
				.Select(GetBackupFromPath)
				.Where(file => file != null)
				.GroupBy(file => file.chain_guid)
				.Select(group => new BackupChain
				{
					guid = group.Key,
					directory = directory,
					backups = group.OrderBy(file => file.backupVersion).ToList(),
					versionCount = group.Count()
				})
				.ToArray();
		}

		/// <summary>
		/// The SQL Server version described by a metadata file, or null when it is not one.
		/// </summary>
		public static unsafe SQLVersion GetSQLVersionFromPath(string metadata_path)
		{
			SQL_Version_View* view;
			fixed (byte* path = Module1.ToNative(metadata_path))
			{
				view = (SQL_Version_View*)Module1.load_sql_version((sbyte*)path);
			}
			if (view == null)
			{
				return null;
			}
			return new SQLVersion
			{
				Version = view->version,
				sizeNeededForRestore = view->size_needed_for_restore,
				localPath = metadata_path,
				internalFiles = new List<BackupFile>(),
				componentName = Module1.ToManaged(view->component_name),
				instanceName = Module1.ToManaged(view->instance_name),
				instanceIdentifier = Module1.ToManaged(view->instance_identifier),
				classIdentifier = Module1.ToManaged(view->class_identifier),
				databaseBackupGuid = Module1.ToManaged(view->database_backup_guid)
			};
		}

		public static List<SQLBackupChain> GetSQLChainsInDirectory(string directory)
		{
			// Chain fields other than the GUID come from the first version found in directory
			// order, not from the lowest version.
			return Directory.EnumerateFiles(directory)
				.Select(GetSQLVersionFromPath)
				.Where(version => version != null)
				.GroupBy(version => version.databaseBackupGuid)
				.Select(group => new SQLBackupChain
				{
					Versions = group.OrderBy(version => version.Version).ToList(),
					componentName = group.First().componentName,
					instanceName = group.First().instanceName,
					instanceIdentifier = group.First().instanceIdentifier,
					classIdentifier = group.First().classIdentifier,
					databaseBackupGuid = group.Key
				})
				.ToList();
		}

		/// <summary>
		/// The SQL Server databases the engine can back up on this machine.
		/// </summary>
		public static unsafe SQLInformation[] GetSQLsInSystem()
		{
			ulong count = 0;
			Alnemex_SQL_VSS_Database_Information* databases = Module1.alnemex_get_sql_databases(&count);
			SQLInformation[] result = new SQLInformation[count];
			for (ulong i = 0; i < count; i++)
			{
				// Pointer arithmetic on the typed pointer steps one whole database record per
				// index.
				SQL_Information_View* view = (SQL_Information_View*)(databases + i);
				List<string> files = new List<string>();
				for (ulong f = 0; f < view->file_count; f++)
				{
					files.Add(Module1.ToManaged(view->files[f]));
				}
				result[i] = new SQLInformation
				{
					instanceName = Module1.ToManaged(view->instance_name),
					componentName = Module1.ToManaged(view->component_name),
					instanceIdentifier = Module1.ToManaged(view->instance_identifier),
					classIdentifier = Module1.ToManaged(view->class_identifier),
					relatedFiles = files
				};
			}
			return result;
		}

		/// <summary>
		/// Opens the restore of a file version whose binary data is in the directory given.
		/// </summary>
		public static unsafe RestoreStream PrepareRestore(string metadata_path, string binary_directory)
		{
			Local_Restore_Ctx* context;
			fixed (byte* metadata = Module1.ToNative(metadata_path))
			fixed (byte* directory = Module1.ToNative(binary_directory))
			{
				context = Module1.prepare_local_restore((sbyte*)metadata, (sbyte*)directory);
			}
			// A failed single-file preparation throws, whereas PrepareSQLRestore returns null on
			// failure.
			if (context == null)
			{
				throw new Exception($"Restore of {metadata_path} could not be prepared from {binary_directory}.");
			}
			return RestoreStream.FromNative(context);
		}

		/// <summary>
		/// One restore stream per file of a SQL Server version, or null when it can't be restored.
		/// </summary>
		public static unsafe List<RestoreStream> PrepareSQLRestore(string metadata_path, string binary_directory)
		{
			ulong count = 0;
			Local_Restore_Ctx** contexts;
			fixed (byte* metadata = Module1.ToNative(metadata_path))
			fixed (byte* directory = Module1.ToNative(binary_directory))
			{
				contexts = Module1.prepare_sql_restore((sbyte*)metadata, (sbyte*)directory, &count);
			}
			if (contexts == null)
			{
				return null;
			}
			List<RestoreStream> streams = new List<RestoreStream>();
			for (ulong i = 0; i < count; i++)
			{
				streams.Add(RestoreStream.FromNative(contexts[i]));
			}
			return streams;
		}
	}
}
