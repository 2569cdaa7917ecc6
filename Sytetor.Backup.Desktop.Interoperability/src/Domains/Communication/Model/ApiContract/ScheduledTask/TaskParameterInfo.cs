/*
 * A task parameter whose value is always a string, with DataType naming how to read it.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.ScheduledTask
{
    public class TaskParameterInfo
    {
        public string Name { get; set; }
        public string DataType { get; set; }
        public string Value { get; set; }
    }
}
