/*
 * Login request data. Newtonsoft.Json writes only Email, Password, OtpCode, OtpKey and
 * InstallationId; the attempt date and the three auto-authentication values are marked JsonIgnore
 * and stay on the client object.
 */
using System;
using Newtonsoft.Json;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model
{
    public class LoginInfo
    {
        public string Email { get; set; }

        public string Password { get; set; }

        public string OtpCode { get; set; }

        public string OtpKey { get; set; }

        public long InstallationId { get; set; }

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
