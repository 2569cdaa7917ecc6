/*
 * Steps a native volume copy; each advance returns the engine's count and sets error to NONE, and
 * terminate_operation frees the context.
 */
namespace GarvaNo
{
	public unsafe class VolumeCopyOperation
	{
		public Volume_Copy_Context* context;

		public ulong bytes_to_copy;

		public VOLUME_COPY_ERROR error;

		public string error_description;

		public ulong advance()
		{
			ulong copied = Module1.advance_volume_copy(context);
			error = VOLUME_COPY_ERROR.NONE;
			return copied;
		}

		public void terminate_operation()
		{
			Module1.free_volume_copy_context(context);
		}
	}
}
