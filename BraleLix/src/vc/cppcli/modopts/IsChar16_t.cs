/*
 * Declares IsChar16_t, an empty class with only a constructor.
 */
namespace vc.cppcli.modopts
{
	internal class IsChar16_t
	{
		public IsChar16_t()
		{
		}
	}
}
