/*
 * Holds a native file-browse context alongside a managed file list and current directory index;
 * free_object releases only the native context.
 */
using System.Collections.Generic;

namespace GarvaNo
{
	public unsafe class LocalFileBrowseContext
	{
		public Local_File_Browse_Context* context;

		public List<FileRestoreFile> internal_list;

		public uint current_directory;

		public void free_object()
		{
			Module1.free_local_file_browse_context(context);
		}
	}
}
