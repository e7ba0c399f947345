using System;

namespace BIMChecker.Core.Licensing {
    public static class LicenseGate {
        public enum Verdict {
            /// <summary>No usable session.</summary>
            LoginRequired,
            /// <summary>Recently confirmed with the server.</summary>
            Verified,
            /// <summary>Unconfirmed for longer than the heartbeat interval: ask the server.</summary>
            NeedsRefresh,
            /// <summary>Unreachable longer than the TTL: the server has certainly released the seat.</summary>
            GraceExpired
        }

        /// <summary>Heartbeat cadence: a third of the seat TTL, at least a minute.</summary>
        public static TimeSpan RefreshInterval(LicenseSession session) {
            // Fractional minutes are kept: a 30-minute TTL gives 10 minutes, 45 gives 15, and a
            // TTL under 3 is clamped to 1 minute.
            return TimeSpan.FromMinutes(Math.Max(1, session.TtlMinutes / 3.0));
        }

        /// <summary>
        /// Whether work may currently be performed with <paramref name="session"/>. Beyond the
        /// refresh interval everything is delegated to the server; if the server cannot be
        /// reached for a full TTL, the server has certainly freed the seat.
        /// </summary>
        public static Verdict Evaluate(LicenseSession session, DateTime nowUtc) {
            if (session == null || string.IsNullOrEmpty(session.Token)) return Verdict.LoginRequired;
            TimeSpan elapsed = nowUtc - session.LastVerifiedUtc;
            // A clock set back behind the last check counts as just verified rather than giving a
            // negative age.
            if (elapsed < TimeSpan.Zero) elapsed = TimeSpan.Zero;
            if (elapsed <= RefreshInterval(session)) return Verdict.Verified;
            // With a 30-minute TTL: up to 10 minutes Verified, up to 30 NeedsRefresh, beyond that
            // GraceExpired.
            return elapsed <= TimeSpan.FromMinutes(session.TtlMinutes)
                ? Verdict.NeedsRefresh
                : Verdict.GraceExpired;
        }
    }
}
