/*
 * Pairs a time window, From to To, with a RunningMode. It has the same window shape as
 * BandwidthScheduleItem but carries a mode instead of bandwidth limits.
 */
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model.Event;
using System;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model
{
	public class WorkScheduleItem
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

		public RunningMode Mode
		{
			get;
			set;
		}
	}
}
