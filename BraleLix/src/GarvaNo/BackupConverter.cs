/*
 * Wraps a native image-conversion transmitter and lets callers step it forward one call at a time.
 */
namespace GarvaNo
{
	public unsafe partial class BackupConverter
	{
		public Alnemex_Image_Converter_Transmitter* converter;

		public ulong amount_of_bytes_to_transfer;

		public ulong processed_so_far;

		public ALNEMEX_BACKUP_IMAGE_CONVERTER_ERROR error;

		public string error_description;

		/// <summary>
		/// Returns what one step of the native transmitter reports, calling update_fields only
		/// after that step.
		/// </summary>
		public ulong Advance()
		{
			ulong transferred = Module1.advance_image_conversion_transmitter(converter);
			update_fields();
			return transferred;
		}
	}
}
