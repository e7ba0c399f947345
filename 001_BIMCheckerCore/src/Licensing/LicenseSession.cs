using System;
using Newtonsoft.Json;

namespace BIMChecker.Core.Licensing {
    /// <summary>
    /// A validated login. The bearer token is never serialized. <see cref="Server"/>
    /// remembers which site the token belongs to so changing the service address cannot replay
    /// a token against another host.
    /// </summary>
    public sealed class LicenseSession {
        [JsonProperty("server")] public string Server { get; set; } = string.Empty;
        [JsonProperty("email")] public string Email { get; set; } = string.Empty;
        [JsonProperty("machine_id")] public string MachineId { get; set; } = string.Empty;
        [JsonProperty("user_id")] public long UserId { get; set; }
        [JsonIgnore] public string Token { get; set; } = string.Empty;
        [JsonProperty("plan")] public string Plan { get; set; } = "free";
        [JsonProperty("seats")] public int Seats { get; set; }
        [JsonProperty("role")] public string Role { get; set; }
        [JsonProperty("expires_at")] public DateTime? ExpiresAtUtc { get; set; }
        [JsonProperty("ttl_minutes")] public int TtlMinutes { get; set; } = 30;
        [JsonProperty("last_verified_utc")] public DateTime LastVerifiedUtc { get; set; }

        /// <summary>Plan label for the popup header (server wire codes are lower-case: free/pro/team).</summary>
        public string PlanLabel {
            get {
                // Matching ignores case; unknown plans are shown as sent.
                switch ((Plan ?? string.Empty).ToLowerInvariant()) {
                    case "free":
                        return "무료";
                    case "pro":
                        return "Pro";
                    case "team":
                        return "Team";
                    default:
                        return string.IsNullOrEmpty(Plan) ? "무료" : Plan;
                }
            }
        }

        public string Describe() {
            string text = Email + " · " + PlanLabel;
            // The expiry is shown as a local calendar date.
            if (ExpiresAtUtc.HasValue) text += " · " + ExpiresAtUtc.Value.ToLocalTime().ToString("yyyy-MM-dd") + " 까지";
            return text;
        }
    }
}
