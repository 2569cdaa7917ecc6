/*
 * One work period given as start and end times of day with a shut-down flag; "08:30:00" reads as 8
 * hours 30 minutes.
 */
using Newtonsoft.Json;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Policy;

public class WorkScheduleItemInfo
{
    [JsonProperty("start_time")]
    public TimeSpan StartTime { get; set; }

    [JsonProperty("end_time")]
    public TimeSpan EndTime { get; set; }

    [JsonProperty("shut_down")]
    public bool ShutDown { get; set; }

}
