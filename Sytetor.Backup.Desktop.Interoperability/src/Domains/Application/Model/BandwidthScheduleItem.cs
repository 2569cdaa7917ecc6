/*
 * Pairs a time window, From to To, with separate download and upload Bandwidth limits. The class
 * itself does not check the window's order.
 */
using System;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model
{
	public class BandwidthScheduleItem
	{
		public TimeSpan From
		{
			get;
			set;
		}

		public TimeSpan To
		{
			get;
			set;
		}

		public Bandwidth DownloadBandwidth
		{
			get;
			set;
		}

		public Bandwidth UploadBandwidth
		{
			get;
			set;
		}
	}
}
