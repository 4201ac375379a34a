/*
 * Wraps the kasa HTTP service: login start and verify, status, code verification, and raw file
 * downloads. Every JSON call goes through Send. Send joins Base and the path, attaches a bearer
 * token when one is given, and serializes the body with Json.Write. It then folds the status, the
 * parsed reply and any Retry-After delay into an ApiResult. Network failures and timeouts become
 * Status 0 rather than exceptions, so callers branch on Ok and Offline. Both login calls also send
 * device details, including a Windows name read from the registry.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Security;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace TelviVan
{
    internal sealed class ApiResult
    {
        public int Status;                      // HTTP durumu; 0 = ulaşılamadı
        public Dictionary<string, object> Body;
        public int RetryAfterSeconds;           // sunucunun Retry-After ile söylediği süre

        /// <summary>
        /// Ok needs both a 2xx status and a non-null Body. A server that answered always sets a
        /// nonzero status, so Offline marks only transport failures.
        /// </summary>
        public bool Ok { get { return Status >= 200 && Status < 300 && Body != null; } }
        public bool Offline { get { return Status == 0; } }
        public string Code { get { return Json.Str(Body, "code"); } }
    }

    internal sealed class Api
    {
        public const string DefaultBase = "https://kasa-service.example";

        private readonly HttpClient http;
        public readonly string Base;

        public Api(string baseUrl)
        {
            Base = baseUrl.TrimEnd('/');
            // One client serves every request. Its 20-second timeout surfaces as
            // TaskCanceledException, which Send and Download turn into an offline result.
            http = new HttpClient();
            http.Timeout = TimeSpan.FromSeconds(20);
            http.DefaultRequestHeaders.UserAgent.ParseAdd("TelviVan/" + BuildInfo.Version);
            http.DefaultRequestHeaders.Add("X-Kasa-Version", BuildInfo.Version);
        }

        public Task<ApiResult> LoginStart(string loginId, string phone, string previous)
        {
            var body = Device();
            body["loginId"] = loginId; body["phone"] = phone;
            // When there is no previous value, the key is left out of the body entirely rather
            // than sent as null.
            if (previous != null) body["previous"] = previous;
            return Send(HttpMethod.Post, "/v1/kasa/login/start", body, null);
        }

        public Task<ApiResult> LoginVerify(string challengeId, string code)
        {
            var body = Device();
            body["challengeId"] = challengeId; body["code"] = code;
            return Send(HttpMethod.Post, "/v1/kasa/login/verify", body, null);
        }

        /// <summary>
        /// Builds a fresh dictionary on each call, so the login methods can add their own keys
        /// without affecting later requests.
        /// </summary>
        private static Dictionary<string, object> Device()
        {
            var d = new Dictionary<string, object>();
            d["machine"] = Environment.MachineName;
            d["os"] = WindowsName();
            d["version"] = BuildInfo.Version;
            return d;
        }

        public Task<ApiResult> Status(string token)
        {
            return Send(HttpMethod.Get, "/v1/kasa/status", null, token);
        }

        public Task<ApiResult> Verify(string token, string code)
        {
            var body = new Dictionary<string, object> { { "code", code } };
            return Send(HttpMethod.Post, "/v1/kasa/codes/verify", body, token);
        }

        /// <summary>
        /// Fetches an absolute URL without the bearer token. A network failure or timeout returns
        /// null instead of throwing.
        /// </summary>
        public async Task<byte[]> Download(string url)
        {
            try { return await http.GetByteArrayAsync(url).ConfigureAwait(false); }
            catch (HttpRequestException) { return null; }
            catch (TaskCanceledException) { return null; }
        }

        private async Task<ApiResult> Send(HttpMethod method, string path, Dictionary<string, object> body, string token)
        {
            var r = new ApiResult();
            try
            {
                using (var req = new HttpRequestMessage(method, Base + path))
                {
                    if (token != null) req.Headers.Authorization =
                        new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
                    if (body != null) req.Content = new StringContent(Json.Write(body), Encoding.UTF8, "application/json");
                    using (var resp = await http.SendAsync(req).ConfigureAwait(false))
                    {
                        r.Status = (int)resp.StatusCode;
                        r.Body = Json.Read(await resp.Content.ReadAsStringAsync().ConfigureAwait(false));
                        // Only the delta form of Retry-After is read. "Retry-After: 90" gives 90,
                        // while a header given as a date leaves RetryAfterSeconds at 0.
                        if (resp.Headers.RetryAfter != null &&
                            resp.Headers.RetryAfter.Delta != null)
                            r.RetryAfterSeconds = (int)resp.Headers.RetryAfter.Delta.Value.TotalSeconds;
                    }
                }
            }
            catch (HttpRequestException) { r.Status = 0; }
            catch (TaskCanceledException) { r.Status = 0; }
            catch (WebException) { r.Status = 0; }
            return r;
        }

        public static string WindowsName()
        {
            try
            {
                using (var key = Registry.LocalMachine.OpenSubKey(
                    "SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion"))
                {
                    if (key == null) return Environment.OSVersion.VersionString;
                    var name = Convert.ToString(key.GetValue("ProductName")) ?? "Windows";
                    int build;
                    // With ProductName "Windows 10 Pro" and CurrentBuild "22631", the build is at
                    // least 22000, so the name becomes "Windows 11 Pro". A missing or non-numeric
                    // build keeps the name unchanged.
                    if (int.TryParse(Convert.ToString(key.GetValue("CurrentBuild")), out build)
                        && build >= 22000)
                        name = name.Replace("Windows 10", "Windows 11");
                    return name;
                }
            }
            catch (SecurityException) { return Environment.OSVersion.VersionString; }
        }
    }

    /// <summary>
    /// Api never creates this. It only carries the fields describing the outcome of a login step.
    /// </summary>
    internal sealed class LoginStep
    {
        public string Error;
        public bool CodeDead;
        public string ChallengeId;
        public string Phone;
        public int ExpiresIn, ResendIn;
    }
}
