/*
 * An alert naming a file extension and the time it happened.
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
