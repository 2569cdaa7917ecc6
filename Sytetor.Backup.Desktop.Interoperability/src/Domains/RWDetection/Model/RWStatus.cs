/*
 * Detection state: a flag, an extension, and a nullable time that stays null until it is set.
 */
using System;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.RWDetection.Model
{
    public class RWStatus
    {
        public bool Detected { get; set; }

        public string Extension { get; set; }

        public DateTime? DetectionTime { get; set; }
    }
}
