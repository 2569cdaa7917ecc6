/*
 * Declares IsChar32_t, an empty class with only a constructor.
 */
namespace vc.cppcli.modopts
{
	internal class IsChar32_t
	{
		public IsChar32_t()
		{
		}
	}
}
