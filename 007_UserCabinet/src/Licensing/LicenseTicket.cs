using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace QuaviBex.Licensing
{
    /// <summary>
    /// The signed licence ticket: what the licence service returns and license_ticket.json holds.
    /// Signature covers every other field (see LicenseValidation).
    /// </summary>
    public sealed class LicenseTicket
    {
        [JsonProperty("ticketId")]
        public string TicketId { get; set; }

        [JsonProperty("userId")]
        public string UserId { get; set; }

        [JsonProperty("email")]
        public string Email { get; set; }

        [JsonProperty("planCode")]
        public string PlanCode { get; set; }

        [JsonProperty("planName")]
        public string PlanName { get; set; }

        [JsonProperty("deviceId")]
        public string DeviceId { get; set; }

        [JsonProperty("maxDevices")]
        public int MaxDevices { get; set; }

        [JsonProperty("issuedAtUtc")]
        public DateTimeOffset? IssuedAtUtc { get; set; }

        [JsonProperty("expiresAtUtc")]
        public DateTimeOffset? ExpiresAtUtc { get; set; }

        [JsonProperty("graceUntilUtc")]
        public DateTimeOffset? GraceUntilUtc { get; set; }

        [JsonProperty("revitYears")]
        public List<int> RevitYears { get; set; } = new List<int>();

        [JsonProperty("plugins")]
        public List<string> Plugins { get; set; } = new List<string>();

        [JsonProperty("features")]
        public List<string> Features { get; set; } = new List<string>();

        /// <summary>Base64 RSA signature (SHA-256, PKCS#1) of the ticket's JSON without this field.</summary>
        [JsonProperty("signature")]
        public string Signature { get; set; }
    }
}
