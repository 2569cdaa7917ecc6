/*
 * One ransomware alert: the file extension involved and its time.
 */
using System;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract
{
    public class RansomwareAlert
    {
        public string Extension { get; set; }

        public DateTime Time { get; set; }
    }
}
