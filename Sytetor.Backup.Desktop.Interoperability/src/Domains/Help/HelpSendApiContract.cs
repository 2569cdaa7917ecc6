/*
 * Carries a help message to send: an email, a phone number, a type label and the content.
 */
using System;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Help
{
    public class HelpSendApiContract
    {
        public string Email { get; set; }
        public string Type { get; set; }
        public string Content { get; set; }
        public string PhoneNumber { get; set; }
    }
}
