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

		/// <summary>
		/// Always returns 0 whatever disk_id is passed.
		/// </summary>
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
			// Both paths become native strings that this method never frees.
			sbyte* imagePath = Module1.ack(sys_image_path);
			sbyte* metadataPath = Module1.ack(sys_metadata_path);
			return new ImageValidationContext(Module1.validate_image_file_hash(imagePath, metadataPath));
		}

		public static RestoreTarget CreateVolumeInDiskAndInitForRestore(int disk_id, char target_letter, ulong volume_size)
		{
			// Rounds the byte size up to whole megabytes: 0x100000 bytes gives 1 and 0x100001
			// gives 2. The uint cast drops high bits for sizes of 4 PiB or more.
			uint sizeInMegabytes = (uint)(volume_size >> 20);
			if ((volume_size & 0xFFFFFUL) != 0)
			{
				sizeInMegabytes++;
			}
			// Returns null if the partition cannot be made, so callers must check before using the
			// target.
			if (!Module1.CreatePartition(disk_id, (sbyte)target_letter, sizeInMegabytes))
			{
				return null;
			}
			return InitVolumeTarget(target_letter, volume_size);
		}

		/// <summary>
		/// char arguments are narrowed to sbyte, so only letters in the single-byte range reach
		/// native code intact.
		/// </summary>
		public static unsafe BackupStream prepare_backup_full(char volume_letter, ALNEMEX_IMAGE_BACKUP_COMPRESSION_TYPE compression_type, Backup_Type backup_type, bool do_deduplication, bool skip_driver_routines, bool dont_use_vss)
		{
			return new BackupStream { stream = Module1.prepare_for_full_backup((sbyte)volume_letter, compression_type, backup_type, do_deduplication, skip_driver_routines, dont_use_vss) };
		}
	}
}
