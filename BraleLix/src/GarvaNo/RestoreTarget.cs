/*
 * Owns the Restore_Operation pointer that InitVolumeTarget allocates and fills.
 */
namespace GarvaNo
{
	public unsafe class RestoreTarget
	{
		public Restore_Operation* operation;

		public RestoreTarget(Restore_Operation* op_arg)
		{
			operation = op_arg;
		}
	}
}
