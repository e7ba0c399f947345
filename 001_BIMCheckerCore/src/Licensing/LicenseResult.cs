namespace BIMChecker.Core.Licensing {
    /// <summary>
    /// Only SeatReleased, SessionExpired and NoActiveLicense end the session; the others allow a
    /// retry.
    /// </summary>
    public enum LicenseFailure {
        /// <summary>Nothing wrong with the license itself: the network could not reach the server.</summary>
        Unreachable,
        InvalidCredentials,
        NoActiveLicense,
        /// <summary>The server no longer holds this machine's seat (another login, or the seat TTL lapsed).</summary>
        SeatReleased,
        /// <summary>Presented bearer token is unknown, expired, or its user no longer has a license.</summary>
        SessionExpired,
        Blocked,
        ServerError,
        /// <summary>The add-in's licence server setting is not a usable address; nothing was sent.</summary>
        Misconfigured,
        /// <summary>The login call failed on this machine before any answer from the server.</summary>
        Offline
    }

    /// <summary>Outcome of a license call: a live session on success, otherwise a user-facing failure.</summary>
    public sealed class LicenseResult {
        /// <summary>
        /// Failure keeps its default value Unreachable on success, so check Ok first.
        /// </summary>
        public bool Ok { get; set; }
        public LicenseFailure Failure { get; set; }
        public string Message { get; set; } = string.Empty;
        public LicenseSession Session { get; set; }

        /// <summary>True when the saved session can no longer recover and the user must sign in again.</summary>
        public bool EndsSession {
            get {
                return Failure == LicenseFailure.SeatReleased
                    || Failure == LicenseFailure.SessionExpired
                    || Failure == LicenseFailure.NoActiveLicense;
            }
        }

        public static LicenseResult Success(LicenseSession session) {
            return new LicenseResult { Ok = true, Session = session };
        }

        public static LicenseResult Fail(LicenseFailure failure, string message) {
            return new LicenseResult { Failure = failure, Message = message };
        }
    }
}
