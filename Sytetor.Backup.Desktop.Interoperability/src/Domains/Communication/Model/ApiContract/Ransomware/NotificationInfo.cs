/*
 * An extension and the date and time it was reported.
 */
using System;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Ransomware
{
    public class NotificationInfo
    {
        public string Extension { get; set; }
        public DateTime Date { get; set; }
    }
}
