/*
 * Offers static calls into the native imaging engine for driver checks, volume letters, leak
 * checks, disk, volume and backup operations, restore targets, image validation and extension
 * search. Each factory wraps the native pointer it gets in a small managed class whose methods
 * later hand that pointer back to the engine. CreateVolumeInDiskAndInitForRestore makes a
 * partition and then calls InitVolumeTarget, returning null if either step fails.
 * SearchExtensionsInVolume turns strings into native form, calls the engine, copies its results
 * into managed objects and then releases the engine result and its own strings.
 */
using System.Runtime.InteropServices;

namespace GarvaNo
{
	public partial class General
	{
		public General()
		{
		}

		public static char GetFirstAvailableLetter()
		{
			return (char)Module1.AlnemexGetAvailableVolumeLetter();
		}

		public static ulong AlnemexGetDiskFreeSpace(int disk_id)
		{
			return 0;
		}

		public static int CheckMemoryLeaks()
		{
			return Module1.alnemex_library_check_leaks();
		}

		public static bool IsDriverAvailable()
		{
			return Module1.is_driver_loaded();
		}

		public static bool UnloadDriver()
		{
			return Module1.unload_driver();
		}

		public static uint GetDriverVersion()
		{
			return Module1.get_driver_version();
		}

		public static unsafe DiskCopyOperation PrepareDiskCopyOperation(int source, int target)
		{
			return new DiskCopyOperation { context = Module1.init_disk_copy(source, target) };
		}

		public static unsafe VolumeCopyOperation PrepareVolumeCopyOperation(char source, char target)
		{
			return new VolumeCopyOperation { context = Module1.init_volume_copy((sbyte)source, (sbyte)target) };
		}

		public static unsafe ImageValidationContext PrepareValidationContext(string sys_image_path, string sys_metadata_path)
		{
			sbyte* imagePath = Module1.fq(sys_image_path);
			sbyte* metadataPath = Module1.fq(sys_metadata_path);
			return new ImageValidationContext(Module1.validate_image_file_hash(imagePath, metadataPath));
		}

		public static RestoreTarget CreateVolumeInDiskAndInitForRestore(int disk_id, char target_letter, ulong volume_size)
		{
			// Rounds volume_size up to whole mebibytes: 3145729 bytes shifts to 3 and the nonzero
			// low 20 bits bump it to 4, while exactly 3145728 stays 3.
			uint sizeInMegabytes = (uint)(volume_size >> 20);
			if ((volume_size & 0xFFFFFUL) != 0)
			{
				sizeInMegabytes++;
			}
			// Returns null when the partition cannot be made; otherwise the new letter is set up
			// with the unrounded byte size.
			if (!Module1.CreatePartition(disk_id, (sbyte)target_letter, sizeInMegabytes))
			{
				return null;
			}
			return InitVolumeTarget(target_letter, volume_size);
		}

		public static unsafe BackupStream prepare_backup_full(char volume_letter, ALNEMEX_IMAGE_BACKUP_COMPRESSION_TYPE compression_type, global::Backup_Type backup_type, bool do_deduplication, bool skip_driver_routines, bool dont_use_vss)
		{
			return new BackupStream { stream = Module1.prepare_for_full_backup((sbyte)volume_letter, compression_type, backup_type, do_deduplication, skip_driver_routines, dont_use_vss) };
		}

		/// <summary>
		/// Prepares a restore onto the existing volume target_letter; null when the engine refuses
		/// the volume.
		/// </summary>
		public static unsafe RestoreTarget InitVolumeTarget(char target_letter, ulong volume_size)
		{
			// The zeroed block gives the engine a blank operation; it is freed here on refusal and
			// otherwise passes to RestoreTarget.
			Restore_Operation* operation = (Restore_Operation*)NativeMemory.AllocZeroed((nuint)sizeof(Restore_Operation));
			if (!Module1.init_restore_target_existing_volume(operation, (sbyte)target_letter, volume_size))
			{
				NativeMemory.Free(operation);
				return null;
			}
			return new RestoreTarget(operation);
		}

		/// <summary>
		/// Hands the log path to the imaging engine's initialiser.
		/// </summary>
		public static unsafe void NarInitializeLibrary(string log_path)
		{
			// Pins the buffer ToNative returns so its address cannot move while the engine reads
			// the path.
			fixed (byte* path = Module1.ToNative(log_path))
			{
				Module1.init_alnemex_image_libray((sbyte*)path);
			}
		}

		/// <summary>
		/// Lists the files of the volume, or only under path_to_limit_search when it is given, whose
		/// extension is in extensions (every file for a null or empty list), and the folders too when
		/// include_directories is set.
		/// </summary>
		public static unsafe FSExtensionSearchResult SearchExtensionsInVolume(sbyte volume_letter, List<string> extensions, string path_to_limit_search, bool include_directories)
		{
			// A null list counts as empty, so the engine gets a zero count and an empty array.
			int count = extensions?.Count ?? 0;
			// names lives on this stack frame, so the list built from it must not be kept past
			// this call.
			sbyte** names = stackalloc sbyte*[count];
			for (int i = 0; i < count; i++)
			{
				names[i] = Module1.fq(extensions[i]);
			}
			// Filled by hand in the engine's layout: the first 8 bytes point to names, the next 8
			// hold the count, and any remaining bytes stay zero from default.
			NativeBlock24L list = default;
			*(sbyte***)&list = names;
			((ulong*)&list)[1] = (ulong)count;
			sbyte* path = path_to_limit_search == null ? null : Module1.fq(path_to_limit_search);
			FS_Extension_Search_Result found = Module1.search_extension(volume_letter, list, path, include_directories);
			FSExtensionSearchResult result = new FSExtensionSearchResult
			{
				files = new List<FSExtensionSearchFile>(),
				error = found.error,
				error_description = Module1.ToManaged(found.error_description)
			};
			// Copies every one of found.count entries, strings and dates included, because the
			// engine result is released below.
			for (ulong i = 0; i < found.count; i++)
			{
				FS_Extension_Search_File* file = found.files + i;
				result.files.Add(new FSExtensionSearchFile
				{
					name = Module1.ToManaged(file->name),
					size = file->size,
					non_recursive_child_count = file->non_recursive_child_count,
					is_directory = file->is_directory,
					is_compressed = file->is_compressed,
					is_hidden = file->is_hidden,
					is_encrypted = file->is_encrypted,
					creation_date = ToDate(file->creation_date),
					modification_date = ToDate(file->modification_date)
				});
			}
			Module1.free_extension_search_result(&found);
			// Each string fq produced, and path, goes to iy only after the engine call and all
			// copying are done.
			for (int i = 0; i < count; i++)
			{
				Module1.iy(names[i]);
			}
			Module1.iy(path);
			return result;
		}

		/// <summary>
		/// Copies SYSTEMTIME field by field; the day of week is not carried over.
		/// </summary>
		private static BG_CLR_Date ToDate(_SYSTEMTIME time)
		{
			return new BG_CLR_Date { year = time.wYear, month = time.wMonth, day = time.wDay, hour = time.wHour, minute = time.wMinute, second = time.wSecond, millisecond = time.wMilliseconds };
		}
	}
}
