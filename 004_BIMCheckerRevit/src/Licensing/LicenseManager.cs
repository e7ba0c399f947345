using System;
using System.IO;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BIMChecker.Core.Licensing;
using BIMChecker.Core.Rules;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Microsoft.Win32;
using System.Security.Principal;

namespace BIMChecker.Revit.Licensing;

/// <summary>
/// Process-wide license state for the loaded add-in. Revit add-ins share an AppDomain,
/// so the timer and in-flight decision need a process-level lock.
/// </summary>
internal static class LicenseManager
{
    private static readonly object Gate = new object();
    /// <summary>
    /// Fixed secondary entropy for DPAPI; changing it makes every stored token fail to unprotect,
    /// which drops the saved session on next load.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("JalmeVik.License.v1");
    /// <summary>
    /// Swappable so tests can supply a client; the timeout argument is null for login and a fixed
    /// bound for release and heartbeat.
    /// </summary>
    internal static System.Func<string, System.TimeSpan?, LicenseClient> ClientFactory =
        (server, timeout) => new LicenseClient(server, null, timeout);

    public static event System.Action? Changed;

    // Internal and settable so the headless tests can isolate the file store. Production
    // leaves this null and uses the default path.
    internal static string? StorePathOverride;

    /// <summary>
    /// The file lives beside the rule packages unless tests redirect it.
    /// </summary>
    private static string StorePath =>
        StorePathOverride
        ?? Path.Combine(RulePackageLocator.RootFolder, "license.json");

    private static LicenseSession? _session;
    private static string _lastEmail = string.Empty;
    private static Timer? _timer;
    /// <summary>
    /// Set before the file is read, so a failed or partial load is never retried in this process.
    /// </summary>
    private static bool _loaded;

    /// <summary>A short user-facing reason when the session ended on its own.</summary>
    public static string? LastNotice { get; private set; }

    public static LicenseSession? Current
    {
        // Every read goes through EnsureLoaded under the lock, so the first caller triggers the
        // file load.
        get { lock (Gate) { EnsureLoaded(); return _session; } }
    }

    public static string LastEmail
    {
        get { lock (Gate) { EnsureLoaded(); return _lastEmail; } }
    }

    public static string MachineId()
    {
        // Falls back to the machine name when the registry GUID can't be read.
        var guid = Environment.MachineName;
        try
        {
            using var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            guid = key?.GetValue("MachineGuid") as string ?? guid;
        }
        catch (SecurityException) { }
        catch (UnauthorizedAccessException) { }
        catch (IOException) { }
        catch (PlatformNotSupportedException) { }

        // The user SID is mixed in so two Windows users on one machine get different IDs and
        // cannot share a stored seat. Where there are no Windows identities the user name stands in.
        var userSid = (OperatingSystem.IsWindows() ? WindowsIdentity.GetCurrent().User?.Value : null) ?? Environment.UserName;
        using var hash = SHA256.Create();
        // SHA-256 gives 64 hex characters; only the first 32 are kept, e.g. "bimchecker-" plus 32
        // lowercase hex.
        return "bimchecker-" + BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(guid + "|" + userSid))).Replace("-", "").Substring(0, 32).ToLowerInvariant();
    }

    public static async Task<LicenseResult> LoginAsync(string email, string password)
    {
        LicenseClient client;
        try { client = ClientFactory(AddinSettings.Load().AuthServer, null); }
        catch (ArgumentException ex) { return LicenseResult.Fail(LicenseFailure.Misconfigured, ex.Message); }

        LicenseResult result;
        try { result = await client.LoginAsync(email, password, MachineId()).ConfigureAwait(false); }
        catch (ArgumentException ex) { return LicenseResult.Fail(LicenseFailure.Misconfigured, ex.Message); }

        // Only a successful result that carries a session changes state; failures leave any
        // existing session untouched.
        if (result.Ok && result.Session != null)
        {
            lock (Gate)
            {
                _session = result.Session;
                _lastEmail = result.Session.Email;
                LastNotice = null;
                // Saved before the timer starts, so the stored file already holds the new session
                // when the first heartbeat runs.
                Save();
                StartTimer();
            }
            Log.Info($"License: 로그인 {result.Session.Email} · {result.Session.Plan} · 좌석 유지 {result.Session.TtlMinutes}분");
            // Raised outside the lock so handlers can read Current without re-entering Gate on
            // another thread.
            Changed?.Invoke();
        }
        else
        {
            Log.Warn("License: 로그인 실패 · " + result.Failure.ToString());
        }
        return result;
    }

    public static async Task LogoutAsync()
    {
        LicenseSession? session;
        lock (Gate)
        {
            // Loaded first so a session stored on disk is also cleared and released, not just one
            // held in memory.
            EnsureLoaded();
            session = _session;
            _session = null;
            LastNotice = null;
            StopTimer();
            // Local state is cleared and saved before the server release, so logout completes even
            // if the server can't be reached.
            Save();
        }
        Changed?.Invoke();

        // Release runs outside the lock with an 8-second bound; a failed release still leaves the
        // user signed out locally.
        if (session == null) return;
        try
        {
            await ClientFactory(session.Server, System.TimeSpan.FromSeconds(8))
                .ReleaseAsync(session).ConfigureAwait(false);
        }
        catch (System.ArgumentException) { }
        Log.Info("License: 로그아웃 " + session.Email);
    }

    /// <summary>
    /// Decides whether a review may run. Called on the Revit API thread before work begins.
    /// Refreshes the seat when its renewal window has passed, using a bounded wait.
    /// </summary>
    public static bool CanRunCheck(out string message)
    {
        message = string.Empty;
        // Captured once; the refresh below uses this instance, and Refresh ignores its result if
        // the session was replaced meanwhile.
        var s = Current;
        var verdict = LicenseGate.Evaluate(s, System.DateTime.UtcNow);
        if (verdict == LicenseGate.Verdict.LoginRequired)
        {
            message = LastNotice ?? "법규 검토를 실행하려면 로그인이 필요합니다. " +
                      "법규 설정 창의 오른쪽 위에서 로그인해 주세요.";
            return false;
        }
        // Any verdict other than LoginRequired or Verified falls through to a blocking refresh.
        if (verdict == LicenseGate.Verdict.Verified) return true;

        // Refresh now. Bounded: server trouble must not freeze the Revit UI thread.
        var result = System.Threading.Tasks.Task.Run(() => Refresh(s!, System.TimeSpan.FromSeconds(8)))
            .GetAwaiter().GetResult();
        // A refresh failure that does not end the session is tolerated only while the verdict is
        // not GraceExpired.
        if (result.Ok) return true;
        if (result.EndsSession)
        {
            message = result.Message;
            return false;
        }
        if (verdict != LicenseGate.Verdict.GraceExpired)
        {
            // Last confirmed state is still within its offline window.
            return true;
        }
        // TtlMinutes is the offline allowance shown to the user, e.g. 60 gives "60분이 지나".
        message = result.Message + $" 마지막 확인 뒤 {s!.TtlMinutes}분이 지나 오프라인 사용 시간이 끝났습니다.";
        return false;
    }

    public static void Start()
    {
        var s = Current;
        if (s == null) return;
        // The timer starts before the first refresh, so periodic renewal runs even if this one
        // fails.
        StartTimer();
        // Background refresh on open so a stale session is noticed without waiting for the
        // first review. Fire-and-forget: a failure here must never break Revit.
        System.Threading.Tasks.Task.Run(() => Refresh(s, System.TimeSpan.FromSeconds(15)));
    }

    public static void Stop()
    {
        lock (Gate) { StopTimer(); }
    }

    private static async Task<LicenseResult> Refresh(LicenseSession session, System.TimeSpan timeout)
    {
        LicenseResult result;
        try { result = await ClientFactory(session.Server, timeout).HeartbeatAsync(session).ConfigureAwait(false); }
        catch (ArgumentException ex) { return LicenseResult.Fail(LicenseFailure.Misconfigured, ex.Message); }

        bool fireChanged = false;
        lock (Gate)
        {
            // Apply only if this is still the session we refreshed (logout or a new login
            // may have happened while the request was in flight).
            if (!ReferenceEquals(_session, session)) return result;
            // Saved on success because the heartbeat may have updated fields on this same session
            // object.
            if (result.Ok) { Save(); return result; }
            if (result.EndsSession)
            {
                _session = null;
                LastNotice = result.Message;
                StopTimer();
                Save();
                fireChanged = true;
                Log.Warn("License: 세션 종료 · " + result.Failure.ToString());
            }
        }
        if (fireChanged) Changed?.Invoke();
        return result;
    }

    private static void StartTimer()
    {
        // Any previous timer is disposed first so only one ever runs.
        StopTimer();
        if (_session == null) return;
        // The period comes from the session, so the timer is rebuilt on each login.
        var interval = LicenseGate.RefreshInterval(_session);
        _timer = new Timer(_ =>
        {
            var s = Current;
            // The timer reads Current each tick rather than capturing the session, so it follows
            // logout and re-login.
            if (s != null) _ = Refresh(s, System.TimeSpan.FromSeconds(15));
        }, null, interval, interval);
    }

    private static void StopTimer()
    {
        _timer?.Dispose();
        _timer = null;
    }

    private static void EnsureLoaded()
    {
        if (_loaded) return;
        _loaded = true;
        try
        {
            if (!File.Exists(StorePath)) return;
            var obj = JObject.Parse(File.ReadAllText(StorePath, Encoding.UTF8));
            _lastEmail = (string?)obj["last_email"] ?? string.Empty;
            if (obj["session"] is not JObject rec) return;
            var protectedToken = (string?)obj["token"];
            if (string.IsNullOrEmpty(protectedToken)) return;
            var session = rec.ToObject<LicenseSession>();
            if (session == null) return;
            // A session belongs to one machine: refuse another machine's seat, and never
            // trust a plaintext token in the file.
            if (session.MachineId != MachineId()) return;
            session.Token = Encoding.UTF8.GetString(
                ProtectedData.Unprotect(Convert.FromBase64String(protectedToken), Entropy, DataProtectionScope.CurrentUser));
            _session = session;
        }
        catch (System.Exception ex) when (ex is IOException or JsonException
            or CryptographicException or System.FormatException or UnauthorizedAccessException)
        {
            Log.Warn("License: 저장된 로그인 정보를 읽지 못했습니다 · " + ex.Message);
            // Any read or decrypt failure leaves no session, but a last_email read before the
            // failure is kept.
            _session = null;
        }
    }

    private static void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(StorePath)!);
            var obj = new JObject { ["last_email"] = _lastEmail };
            if (_session != null)
            {
                // The token is stored separately under DPAPI for the current user; the session
                // object is written as is.
                obj["session"] = JObject.FromObject(_session);
                obj["token"] = System.Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(_session.Token), Entropy, DataProtectionScope.CurrentUser));
            }
            // Best effort and atomic enough for a single-machine user profile file.
            var tmp = StorePath + "."
                + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllText(tmp, obj.ToString(Formatting.Indented), new UTF8Encoding(false));
            // Written to a unique temp file, then swapped in, so a crash mid-write leaves the old
            // file intact.
            if (File.Exists(StorePath)) File.Replace(tmp, StorePath, null);
            else File.Move(tmp, StorePath);
        }
        catch (System.Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException)
        {
            Log.Warn("License: 로그인 정보를 저장하지 못했습니다 · " + ex.Message);
        }
    }

    internal static void ResetForTest()
    {
        lock (Gate)
        {
            StopTimer();
            _session = null;
            _lastEmail = string.Empty;
            // Clearing _loaded lets the next access re-read the store, e.g. after a test sets
            // StorePathOverride.
            _loaded = false;
            LastNotice = null;
        }
    }
}
