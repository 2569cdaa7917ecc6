/*
 * Pairs a native image-hash validation context with byte counters that start at zero;
 * free_validation_context hands the pointer back to the engine.
 */
namespace GarvaNo
{
	public unsafe class ImageValidationContext
	{
		public Image_Validation_Context* context;

		public long bytes_to_process;

		public long bytes_processed;

		public ImageValidationContext(Image_Validation_Context* native)
		{
			bytes_to_process = 0;
			bytes_processed = 0;
			context = native;
		}

		public void free_validation_context()
		{
			Module1.free_image_validation_context(context);
		}
	}
}
