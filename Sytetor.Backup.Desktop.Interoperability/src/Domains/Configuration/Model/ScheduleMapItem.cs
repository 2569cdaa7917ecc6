/*
 * Pairs a day of the week with a start and end time. No code here checks that End follows Start.
 */
using System;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model
{
    public class ScheduleMapItem
    {
        public DayOfWeek DayOfWeek { get; set; }
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
    }
}
