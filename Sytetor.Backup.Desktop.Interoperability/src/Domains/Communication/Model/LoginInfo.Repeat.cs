/*
 * Holds login credentials, a one-time code and key, and an installation id. The JsonIgnore members
 * stay in memory but are left out whenever Json.NET serializes the object.
 */
using Newtonsoft.Json;
using System;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model
{
    public class LoginInfo
    {
        public string  Email { get; set; }
        public string  Password { get; set; }
        public string  OtpCode { get; set; }
        public string  OtpKey { get; set; }
        public long InstallationId { get; set; }
        /// <summary>
        /// The attempt time and the three auto-authentication values are all skipped by Json.NET,
        /// so they never reach a serialized login payload even when they are set.
        /// </summary>
        [JsonIgnore]
        public DateTime LoginAttemptDate { get; set; }
        [JsonIgnore]
        public string AutoAuthenticationDomain { get; set; }
        [JsonIgnore]
        public string AutoAuthenticationUsername { get; set; }
        [JsonIgnore]
        public string AutoAuthenticationToken { get; set; }
    }
}
