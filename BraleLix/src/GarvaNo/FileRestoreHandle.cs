/*
 * Wraps one native mass file restore context and forwards pause, resume, forced termination, state
 * queries and release to the engine, each passing the same stored pointer.
 */
namespace GarvaNo
{
	public unsafe class FileRestoreHandle
	{
		public Local_Mass_File_Restore_Context* mass_restore_ctx;

		public FileRestoreHandle(Local_Mass_File_Restore_Context* context)
		{
			mass_restore_ctx = context;
		}

		/// <summary>
		/// Builds a fresh state object from the context on every call rather than caching one.
		/// </summary>
		public FileRestoreStateGeneral query_state()
		{
			return new FileRestoreStateGeneral(mass_restore_ctx);
		}

		public void pause()
		{
			Module1.local_mass_file_restore_signal_pause(mass_restore_ctx);
		}

		public void unpause()
		{
			Module1.local_mass_file_restore_signal_unpause(mass_restore_ctx);
		}

		public void force_terminate()
		{
			Module1.force_terminate_mass_file_restore(mass_restore_ctx);
		}

		public void free_object()
		{
			Module1.free_local_mass_file_restore_context(mass_restore_ctx);
		}
	}
}
