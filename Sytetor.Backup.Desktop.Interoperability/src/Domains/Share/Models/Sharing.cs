/*
 * Describes one existing share: its ids, the shared path, the share and expiry times, the type,
 * who shared it and its link.
 */
using System;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Share.Models
{
    public class Sharing
    {
        public long Id { get; set; }

        public string Uuid { get; set; }

        public string Path { get; set; }

        public DateTime ShareTime { get; set; }

        public DateTime ExpireTime { get; set; }

        public string ShareType { get; set; }

        public string SharedBy { get; set; }

        public string Link { get; set; }
    }
}
