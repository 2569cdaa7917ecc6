/*
 * Holds a native disk-copy context; free_operation releases it and nulls the field so it no longer
 * points at released memory.
 */
namespace GarvaNo
{
	public unsafe class DiskCopyOperation
	{
		public Disk_Copy_Context* context;

		public ulong bytes_to_transfer;

		public DISK_COPY_ERROR error;

		public string error_description;

		public void free_operation()
		{
			Module1.free_disk_copy_context(context);
			context = null;
		}
	}
}
