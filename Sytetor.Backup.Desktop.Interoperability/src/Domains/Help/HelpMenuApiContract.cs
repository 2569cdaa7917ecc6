/*
 * Data contract with flat properties for a help-menu record: identity and naming strings, numbered
 * logo and social link and icon slots, contact details, flags, status, ownership and timestamps.
 * It has no behavior, so every value comes from whatever fills or deserializes it.
 */
using System;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Help
{
    public class HelpMenuApiContract
    {
        public int Id { get; set; }
        public string Uuid { get; set; }
        public string Name { get; set; }
        public string Domain { get; set; }
        public string Website { get; set; }
        public string Slogan { get; set; }
        public string Title { get; set; }
        public string Copyright { get; set; }
        public string Logo { get; set; }
        /// <summary>
        /// Logo through Logo7 are separate string slots, so another logo needs a new property
        /// rather than a list entry.
        /// </summary>
        public string Logo2 { get; set; }
        public string Logo3 { get; set; }
        public string Logo4 { get; set; }
        public string Logo5 { get; set; }
        public string Logo6 { get; set; }
        public string Logo7 { get; set; }
        public string Favicon { get; set; }
        public string ContactEmail { get; set; }
        public string ContactAddress { get; set; }
        public string SocialMedia1 { get; set; }
        public string SocialMedia2 { get; set; }
        public string SocialMedia3 { get; set; }
        public string SocialIcon1 { get; set; }
        public string SocialIcon2 { get; set; }
        public string SocialIcon3 { get; set; }
        public bool IsDefault { get; set; }
        public bool Agent { get; set; }
        public bool Panel { get; set; }
        public string Status { get; set; }
        public int CreatedBy { get; set; }
        public int OwnerId { get; set; }
        /// <summary>
        /// DelatedAt is the only nullable timestamp, so an absent value stays null, while CreatedAt
        /// and UpdatedAt default to DateTime.MinValue.
        /// </summary>
        public DateTime? DelatedAt { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
    }
}
