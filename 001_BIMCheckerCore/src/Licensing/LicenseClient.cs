/*
 * Talks to a license server with JSON POST requests to sign in, keep a seat alive and give it
 * back. Each public call goes through Send, which returns the HTTP status, the parsed body (null
 * when empty or not a JSON object) and, only on a network failure or timeout, a ready-made failure
 * that callers return first. A successful answer creates or updates a LicenseSession. Any other
 * answer goes to Map, which turns server error codes and statuses into user-facing failures.
 * HeartbeatAsync changes the passed session in place, so every holder of that object sees the new
 * plan, TTL and verification time.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BIMChecker.Core.Licensing {
    public sealed class LicenseClient {
        /// <summary>
        /// Sent with each login and named in the unknown_product failure message.
        /// </summary>
        public const string ProductCode = "glazirexporter";
        public const string DefaultServer = "https://brireren.co.kr";

        private readonly HttpClient _http;

        public string Server { get; }

        public LicenseClient(string server = null, HttpMessageHandler handler = null, TimeSpan? timeout = null) {
            Server = NormalizeServer(server);
            // A supplied handler is not disposed with this client, so whoever passed it keeps
            // ownership.
            _http = handler == null ? new HttpClient() : new HttpClient(handler, false);
            // A timeout surfaces as TaskCanceledException, which Send reports as Unreachable.
            _http.Timeout = timeout ?? TimeSpan.FromSeconds(15);
        }

        public static string NormalizeServer(string server) {
            // A blank setting falls back to DefaultServer; otherwise surrounding spaces and
            // trailing slashes are removed before parsing.
            string value = string.IsNullOrWhiteSpace(server) ? DefaultServer : server.Trim().TrimEnd('/');
            Uri parsed;
            if (!Uri.TryCreate(value, UriKind.Absolute, out parsed)
                || (parsed.Scheme != Uri.UriSchemeHttps && parsed.Scheme != Uri.UriSchemeHttp)) {
                throw new ArgumentException("인증 서버 주소가 올바르지 않습니다: " + value);
            }
            // Plain http is accepted only for loopback hosts, such as a local test server.
            if (parsed.Scheme == Uri.UriSchemeHttp && !parsed.IsLoopback) {
                throw new ArgumentException("인증 서버는 https 주소여야 합니다: " + value);
            }
            return parsed.GetLeftPart(UriPartial.Authority);
        }

        public async Task<LicenseResult> LoginAsync(string email, string password, string machineId) {
            // The password is checked only for empty, not whitespace; this failure is returned
            // without any request being made.
            if (string.IsNullOrWhiteSpace(email) || string.IsNullOrEmpty(password)) {
                return LicenseResult.Fail(LicenseFailure.InvalidCredentials, "이메일과 비밀번호를 입력해 주세요.");
            }
            var body = new JObject {
                { "email", email.Trim() },
                { "password", password },
                { "product", ProductCode },
                { "machineId", machineId }
            };
            var response = await Send("/login", body, null).ConfigureAwait(false);
            // A non-null third item means the server was never reached.
            if (response.Item3 != null) return response.Item3;

            // Success needs both status 200 and a token; a 200 without a token falls through to
            // Map.
            if (response.Item1 == HttpStatusCode.OK && response.Item2?["token"] != null) {
                JObject license = response.Item2["license"] as JObject;
                return LicenseResult.Success(new LicenseSession {
                    Server = Server,
                    Email = email.Trim(),
                    MachineId = machineId,
                    Token = (string)response.Item2["token"] ?? string.Empty,
                    UserId = (long?)response.Item2["userId"] ?? 0,
                    Plan = (string)license?["plan"] ?? "free",
                    Seats = (int?)license?["seats"] ?? 0,
                    Role = (string)license?["role"],
                    ExpiresAtUtc = ParseUtc(license?["expiresAt"]),
                    TtlMinutes = Math.Max(1, (int?)response.Item2["ttlMinutes"] ?? 30),
                    LastVerifiedUtc = DateTime.UtcNow
                });
            }
            // Passing true makes a bare 401 mean wrong credentials rather than an expired session.
            return Map(response.Item1, (string)response.Item2?["error"], true);
        }

        public async Task<LicenseResult> HeartbeatAsync(LicenseSession session) {
            var response = await Send("/heartbeat", new JObject { { "machineId", session.MachineId } }, session.Token)
                .ConfigureAwait(false);
            if (response.Item3 != null) return response.Item3;
            // A heartbeat counts only on 200 with ok true; a missing plan or TTL keeps the
            // session's previous value.
            if (response.Item1 == HttpStatusCode.OK && (bool?)response.Item2?["ok"] == true) {
                session.Plan = (string)response.Item2["plan"] ?? session.Plan;
                session.TtlMinutes = Math.Max(1, (int?)response.Item2["ttlMinutes"] ?? session.TtlMinutes);
                // Resetting this restarts the clock LicenseGate.Evaluate measures against the
                // refresh interval and TTL.
                session.LastVerifiedUtc = DateTime.UtcNow;
                return LicenseResult.Success(session);
            }
            return Map(response.Item1, (string)response.Item2?["error"], false);
        }

        public async Task<LicenseResult> ReleaseAsync(LicenseSession session) {
            var response = await Send("/release", new JObject { { "machineId", session.MachineId } }, session.Token)
                .ConfigureAwait(false);
            if (response.Item3 != null) return response.Item3;
            // Any 200 counts as released, whatever the body says.
            return response.Item1 == HttpStatusCode.OK
                ? LicenseResult.Success(session)
                : Map(response.Item1, (string)response.Item2?["error"], false);
        }

        private async Task<Tuple<HttpStatusCode, JObject, LicenseResult>> Send(string path, JObject body, string token) {
            try {
                using (var request = new HttpRequestMessage(HttpMethod.Post, Server + path)) {
                    request.Content = new StringContent(body.ToString(Formatting.None), Encoding.UTF8, "application/json");
                    if (!string.IsNullOrEmpty(token)) {
                        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(
                            "Bearer", token);
                    }
                    using (HttpResponseMessage response = await _http.SendAsync(request).ConfigureAwait(false)) {
                        string text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                        JObject parsed = null;
                        try {
                            // A body that is not a JSON object is ignored and parsed stays null,
                            // so callers fall back to the status code.
                            if (!string.IsNullOrWhiteSpace(text)) parsed = JObject.Parse(text);
                        } catch (JsonException) { }
                        return Tuple.Create(response.StatusCode, parsed, (LicenseResult)null);
                    }
                }
            } catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException
                || ex is OperationCanceledException) {
                // Only connection errors, timeouts and cancellations become Unreachable, with
                // status 0; other exceptions propagate to the caller.
                return Tuple.Create((HttpStatusCode)0, (JObject)null, LicenseResult.Fail(
                    LicenseFailure.Unreachable,
                    "인증 서버(" + Server + ")에 연결하지 못했습니다. 인터넷 연결을 확인해 주세요."));
            }
        }

        private static LicenseResult Map(HttpStatusCode status, string error, bool login) {
            // Known error codes are checked before the status, so a 401 carrying seat_released
            // gives SeatReleased, not SessionExpired.
            switch (error) {
                case "invalid_credentials":
                    return LicenseResult.Fail(LicenseFailure.InvalidCredentials, "이메일 또는 비밀번호가 맞지 않습니다.");
                case "no_active_license":
                    return LicenseResult.Fail(LicenseFailure.NoActiveLicense,
                        "이 계정에는 사용할 수 있는 Garnevia Exporter 라이선스가 없습니다. brireren.co.kr 의 마이페이지에서 라이선스를 확인해 주세요.");
                case "seat_released":
                    return LicenseResult.Fail(LicenseFailure.SeatReleased,
                        "다른 기기에서 로그인했거나 사용 시간이 지나 좌석이 반납됐습니다. 다시 로그인해 주세요.");
                case "login_blocked":
                    return LicenseResult.Fail(LicenseFailure.Blocked, "로그인 시도가 너무 많아 잠시 막혔습니다. 잠시 뒤에 다시 시도해 주세요.");
                case "unknown_product":
                    return LicenseResult.Fail(LicenseFailure.ServerError,
                        "인증 서버에 제품(" + ProductCode + ")이 등록되어 있지 않습니다.");
                case "missing_fields":
                    return LicenseResult.Fail(LicenseFailure.ServerError,
                        "인증 서버가 요청을 받아들이지 않았습니다(missing_fields).");
            }
            // Status 429 has no named HttpStatusCode member here, so it is compared by its number.
            if (status == (HttpStatusCode)429) {
                return LicenseResult.Fail(LicenseFailure.Blocked, "요청이 너무 많아 잠시 막혔습니다. 잠시 뒤에 다시 시도해 주세요.");
            }
            if (status == HttpStatusCode.Unauthorized) {
                return login
                    ? LicenseResult.Fail(LicenseFailure.InvalidCredentials, "이메일 또는 비밀번호가 맞지 않습니다.")
                    : LicenseResult.Fail(LicenseFailure.SessionExpired, "로그인이 만료됐습니다. 다시 로그인해 주세요.");
            }
            // Server-side errors share the Unreachable failure with network outages, marking them
            // as temporary.
            if ((int)status >= 500) {
                return LicenseResult.Fail(LicenseFailure.Unreachable,
                    "인증 서버에 일시적인 문제가 있습니다(" + (int)status + "). 잠시 뒤에 다시 시도해 주세요.");
            }
            // Anything else is reported with its status and code; 404 with error "x" gives "(404,
            // x)".
            return LicenseResult.Fail(LicenseFailure.ServerError,
                "인증 서버가 예상하지 못한 답을 했습니다(" + (int)status + (error == null ? "" : ", " + error) + ").");
        }

        private static DateTime? ParseUtc(JToken token) {
            if (token == null || token.Type == JTokenType.Null) return null;
            // A token already parsed as a date is converted to UTC. Strings are parsed invariantly
            // and treated as UTC when they have no offset, and unparsable text yields null.
            if (token.Type == JTokenType.Date) return ((DateTime)token).ToUniversalTime();
            DateTime value;
            return DateTime.TryParse((string)token, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal,
                out value) ? value : (DateTime?)null;
        }
    }
}
