/*
 * Holds a native backup stream pointer with its context, error code, compression and progress
 * figures; terminate_failed passes that pointer to the engine's failed-backup teardown.
 */
namespace GarvaNo
{
	public unsafe class BackupStream
	{
		public Backup_Stream* stream;

		public BackupContext backup_context;

		public BACKUP_STREAM_ERROR error;

		public string error_description;

		public double compression_ratio;

		public double percentage;

		public bool volume_not_changed;

		public bool stream_ended;

		public ulong total_bytes_to_read;

		public ulong amount_read_so_far;

		public ulong compressed_size;

		public void terminate_failed()
		{
			Module1.terminate_backup_failed(stream);
		}
	}
}
