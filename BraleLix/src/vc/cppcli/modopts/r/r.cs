/*
 * Declares three empty marker classes: IsChar8_t, IsChar16_t and IsChar32_t.
 */
namespace vc.cppcli.modopts.r
{
	internal class IsChar8_t
	{
		public IsChar8_t()
		{
		}
	}

	internal class IsChar16_t
	{
		public IsChar16_t()
		{
		}
	}

	internal class IsChar32_t
	{
		public IsChar32_t()
		{
		}
	}
}
