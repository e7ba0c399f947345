namespace BIMChecker.Core.Licensing
{
    /// <summary>Why redemption can fail. The UI maps these, never the raw HTTP.</summary>
    public enum LicenseFailure
    {
        /// <summary>
        /// The success value, meaning no failure.
        /// </summary>
        None,
        /// <summary>Wrong firm code or duplicate email. Same text either way (DISCUSSION 11 R5).</summary>
        InvalidCredentials,
        NoActiveLicense,
        /// <summary>The firm released this seat; the key no longer authorizes this machine.</summary>
        SeatReleased,
        /// <summary>
        /// Kept separate from SeatReleased, so the UI can map an expired session to its own
        /// message.
        /// </summary>
        SessionExpired,
        Blocked,
        /// <summary>
        /// Stands for transport failure, as distinct from ServerError, where the server answered.
        /// </summary>
        Unreachable,
        ServerError,
    }
}
