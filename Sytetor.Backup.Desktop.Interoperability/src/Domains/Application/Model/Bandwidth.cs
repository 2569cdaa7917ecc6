/*
 * Holds a bandwidth limit as an on/off switch, an unsigned amount and its unit, with no checks of
 * its own.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model
{
	#region InternalClasses

	public class Bandwidth
	{
		public bool Enabled
		{
			get;
			set;
		}

		public ulong Value
		{
			get;
			set;
		}

		public BandwidthUnit Unit
		{
			get;
			set;
		}
	}

	#endregion InternalClasses
}
