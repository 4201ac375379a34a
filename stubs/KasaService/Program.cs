// Stand-in for kasa-service, the server the till program talks to, and for its SMS gateway: a
// small HttpListener server whose replies are computed from the request, data.json and its own
// state. SMS codes are written to this console instead of being sent. Challenges, devices,
// tokens and verifications live in memory, so a restart signs every till out.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace KasaService
{
    internal static class Program
    {
        const int CodeLife = 300, ResendAfter = 60, LockSeconds = 900, WrongCodes = 5;

        sealed class Challenge { public string Id, Cafe, Code, Machine; public DateTime Created; public int Wrong; }
        sealed class Device { public string Token, Cafe, Machine, Name; public List<DateTime> Unknown = new List<DateTime>(); }
        sealed class Use { public Device Device; public DateTime At; }

        static readonly JavaScriptSerializer json = new JavaScriptSerializer();
        static readonly Random random = new Random();
        static readonly Dictionary<string, Challenge> challenges = new Dictionary<string, Challenge>();
        static readonly Dictionary<string, DateTime> lastSent = new Dictionary<string, DateTime>();
        static readonly Dictionary<string, DateTime> lockedUntil = new Dictionary<string, DateTime>();
        static readonly List<Device> devices = new List<Device>();
        static readonly Dictionary<string, Use> uses = new Dictionary<string, Use>();

        static string dataPath;
        static DateTime dataTime;
        static Dictionary<string, object> data;

        static void Main(string[] args)
        {
            int port = 8765;
            dataPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data.json");
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--port") port = int.Parse(args[i + 1], CultureInfo.InvariantCulture);
                else if (args[i] == "--data") dataPath = Path.GetFullPath(args[i + 1]);
            }
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Console.WriteLine("kasa-service stand-in on http://127.0.0.1:" + port + " with " + dataPath);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                try { Handle(context.Request, context.Response); }
                catch (Exception e) { Console.WriteLine(e); context.Response.StatusCode = 500; }
                context.Response.Close();
            }
        }

        /// <summary>data.json, read again whenever the file has changed.</summary>
        static Dictionary<string, object> Data()
        {
            DateTime time = File.GetLastWriteTimeUtc(dataPath);
            if (data == null || time != dataTime)
            {
                data = (Dictionary<string, object>)json.DeserializeObject(File.ReadAllText(dataPath, Encoding.UTF8));
                dataTime = time;
            }
            return data;
        }

        static IEnumerable<Dictionary<string, object>> List(string key)
        {
            object list;
            return Data().TryGetValue(key, out list) ? ((IList)list).Cast<Dictionary<string, object>>() : Enumerable.Empty<Dictionary<string, object>>();
        }

        static string Str(Dictionary<string, object> d, string key)
        {
            object v;
            return d != null && d.TryGetValue(key, out v) && v != null ? Convert.ToString(v, CultureInfo.InvariantCulture) : null;
        }

        static Dictionary<string, object> Cafe(string id) { return List("cafes").FirstOrDefault(c => Str(c, "id") == id); }

        static void Handle(HttpListenerRequest request, HttpListenerResponse response)
        {
            string path = request.Url.AbsolutePath, self = "http://" + request.Url.Authority;
            Console.WriteLine(request.HttpMethod + " " + path);
            Dictionary<string, object> body = null;
            if (request.HasEntityBody)
                using (StreamReader reader = new StreamReader(request.InputStream, Encoding.UTF8))
                    body = json.DeserializeObject(reader.ReadToEnd()) as Dictionary<string, object>;
            string auth = request.Headers["Authorization"] ?? "";
            Device device = devices.FirstOrDefault(d => "Bearer " + d.Token == auth);

            if (request.HttpMethod == "POST" && path == "/v1/kasa/login/start") LoginStart(body, response);
            else if (request.HttpMethod == "POST" && path == "/v1/kasa/login/verify") LoginVerify(body, response);
            else if (path == "/v1/kasa/status" || path == "/v1/kasa/codes/verify")
            {
                if (device == null) Reply(response, 401, Error("unauthorized"));
                else if (path == "/v1/kasa/status") Status(device, request.Headers["X-Kasa-Version"], self, response);
                else VerifyCode(device, Str(body, "code"), self, response);
            }
            else if (path.StartsWith("/photos/", StringComparison.Ordinal)) Photo(path.Substring(8), response);
            else if (path.StartsWith("/files/", StringComparison.Ordinal) && Str(Update(), "file") == path.Substring(7))
                Send(response, "application/octet-stream", File.ReadAllBytes(UpdateFile()));
            else if (path == "/panel")
                Send(response, "text/html; charset=utf-8", Encoding.UTF8.GetBytes("<!doctype html><meta charset=utf-8><title>İşletme Paneli</title><h1>İşletme Paneli</h1><p>kasa-service stand-in: "
                    + string.Join(", ", List("cafes").Select(c => WebUtility.HtmlEncode(Str(c, "name")))) + "</p>"));
            else Reply(response, 404, Error("not_found"));
        }

        static void LoginStart(Dictionary<string, object> body, HttpListenerResponse response)
        {
            Dictionary<string, object> cafe = List("cafes").FirstOrDefault(c => Str(c, "loginId") == Str(body, "loginId"));
            if (cafe == null) { Reply(response, 404, Error("invalid_login")); return; }
            string phone = Str(cafe, "phone");
            if (string.IsNullOrEmpty(phone)) { Reply(response, 409, Error("no_phone")); return; }
            if (phone != Str(body, "phone")) { Reply(response, 404, Error("invalid_login")); return; }
            string id = Str(cafe, "id");
            DateTime now = DateTime.UtcNow, until, sent;
            if (lockedUntil.TryGetValue(id, out until) && until > now) { Reply(response, 429, Error("too_many_attempts"), until - now); return; }
            if (lastSent.TryGetValue(id, out sent) && (now - sent).TotalSeconds < ResendAfter)
            {
                Reply(response, 429, Error("rate_limited"), sent.AddSeconds(ResendAfter) - now);
                return;
            }
            if (Str(cafe, "smsDown") == "True") { Reply(response, 503, Error("sms_unavailable")); return; }
            string previous = Str(body, "previous");
            if (previous != null) challenges.Remove(previous);

            Challenge challenge = new Challenge { Id = Guid.NewGuid().ToString("N"), Cafe = id, Created = now, Machine = Str(body, "machine") };
            lock (random) challenge.Code = random.Next(0, 1000000).ToString("000000", CultureInfo.InvariantCulture);
            challenges[challenge.Id] = challenge;
            lastSent[id] = now;
            string masked = phone.Substring(0, 4) + " *** ** " + phone.Substring(phone.Length - 2);
            Console.WriteLine("SMS to " + masked + ": code " + challenge.Code);
            Reply(response, 200, new Dictionary<string, object> {
                { "challengeId", challenge.Id }, { "phone", masked }, { "expiresIn", CodeLife }, { "resendIn", ResendAfter } });
        }

        static void LoginVerify(Dictionary<string, object> body, HttpListenerResponse response)
        {
            Challenge challenge;
            if (!challenges.TryGetValue(Str(body, "challengeId") ?? "", out challenge) || (DateTime.UtcNow - challenge.Created).TotalSeconds > CodeLife)
            {
                Reply(response, 410, Error("code_expired"));
                return;
            }
            if (challenge.Code != Str(body, "code"))
            {
                if (++challenge.Wrong < WrongCodes) { Reply(response, 400, Error("invalid_code")); return; }
                challenges.Remove(challenge.Id);
                lockedUntil[challenge.Cafe] = DateTime.UtcNow.AddSeconds(LockSeconds);
                Reply(response, 429, Error("too_many_attempts"), TimeSpan.FromSeconds(LockSeconds));
                return;
            }
            Dictionary<string, object> cafe = Cafe(challenge.Cafe);
            string machine = Str(body, "machine") ?? "";
            // The same machine signing in again takes its old place.
            Device device = devices.FirstOrDefault(d => d.Cafe == challenge.Cafe && d.Machine == machine);
            if (device == null)
            {
                int count = devices.Count(d => d.Cafe == challenge.Cafe);
                if (count >= int.Parse(Str(cafe, "deviceLimit") ?? "1", CultureInfo.InvariantCulture)) { Reply(response, 403, Error("device_limit")); return; }
                device = new Device { Cafe = challenge.Cafe, Machine = machine, Name = "Kasa " + (count + 1) };
                devices.Add(device);
            }
            challenges.Remove(challenge.Id);
            device.Token = Guid.NewGuid().ToString("N");
            Reply(response, 200, new Dictionary<string, object> {
                { "token", device.Token },
                { "cafe", new Dictionary<string, object> { { "id", challenge.Cafe }, { "name", Str(cafe, "name") } } },
                { "device", new Dictionary<string, object> { { "name", device.Name } } } });
        }

        static int Today(string cafe)
        {
            return uses.Values.Count(u => u.Device.Cafe == cafe && u.At.Date == DateTime.UtcNow.Date);
        }

        static Dictionary<string, object> Update() { object u; return Data().TryGetValue("update", out u) ? u as Dictionary<string, object> : null; }

        static string UpdateFile() { return Path.Combine(Path.GetDirectoryName(dataPath), Str(Update(), "file")); }

        static void Status(Device device, string version, string self, HttpListenerResponse response)
        {
            Dictionary<string, object> reply = new Dictionary<string, object> {
                { "today", Today(device.Cafe) },
                { "cafe", new Dictionary<string, object> { { "name", Str(Cafe(device.Cafe), "name") } } },
                { "device", new Dictionary<string, object> { { "name", device.Name } } } };
            Dictionary<string, object> update = Update();
            if (update != null && Str(update, "version") != version)
                using (SHA256 sha = SHA256.Create())
                    reply["update"] = new Dictionary<string, object> {
                        { "version", Str(update, "version") }, { "url", self + "/files/" + Str(update, "file") },
                        { "sha256", string.Concat(sha.ComputeHash(File.ReadAllBytes(UpdateFile())).Select(b => b.ToString("x2"))) } };
            Reply(response, 200, reply);
        }

        static void VerifyCode(Device device, string text, string self, HttpListenerResponse response)
        {
            DateTime now = DateTime.UtcNow;
            device.Unknown.RemoveAll(t => (now - t).TotalSeconds >= 60);
            if (device.Unknown.Count >= 5) { Reply(response, 429, Error("rate_limited"), device.Unknown[0].AddSeconds(60) - now); return; }
            Dictionary<string, object> code = List("codes").FirstOrDefault(c => Str(c, "code") == text);
            string reason = null, usedAt = Str(code, "usedAt");
            DateTime validUntil;
            Use use;
            bool again = false;
            if (code == null) { device.Unknown.Add(now); reason = "not_found"; }
            else if (Str(code, "cafe") != device.Cafe) reason = "other_cafe";
            else if (Str(code, "state") == "left" || Str(code, "state") == "on_duty") reason = Str(code, "state");
            else if (DateTime.TryParse(Str(code, "validUntil"), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out validUntil) && validUntil < now) reason = "expired";
            else if (usedAt != null) reason = "used";
            else if (uses.TryGetValue(text, out use))
            {
                usedAt = use.At.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
                // The same device checking again within 10 minutes is told so; anyone else finds it used.
                if (use.Device == device && (now - use.At).TotalMinutes < 10) again = true;
                else reason = "used";
            }
            else
            {
                uses[text] = new Use { Device = device, At = now };
                usedAt = now.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
            }
            if (reason != null)
            {
                Dictionary<string, object> failed = new Dictionary<string, object> { { "ok", false }, { "reason", reason } };
                if (reason == "used") failed["usedAt"] = usedAt;
                Reply(response, 200, failed);
                return;
            }
            Dictionary<string, object> shown = new Dictionary<string, object> {
                { "code", text }, { "rate", code["rate"] }, { "usedAt", usedAt },
                { "customerNumber", code["customerNumber"] }, { "codesHere", code.ContainsKey("codesHere") ? code["codesHere"] : 0 },
                { "user", new Dictionary<string, object> { { "username", Str(code, "username") },
                                                           { "photoUrl", Str(code, "photo") != null ? self + "/photos/" + Str(code, "photo") : null } } } };
            if (code.ContainsKey("deal")) shown["deal"] = code["deal"];
            Reply(response, 200, new Dictionary<string, object> { { "ok", true }, { "today", Today(device.Cafe) }, { "again", again }, { "code", shown } });
        }

        /// <summary>A placeholder portrait: a disc in a colour taken from the name.</summary>
        static void Photo(string name, HttpListenerResponse response)
        {
            using (Bitmap bitmap = new Bitmap(96, 96))
            using (Graphics g = Graphics.FromImage(bitmap))
            using (MemoryStream png = new MemoryStream())
            {
                int hash = name.Aggregate(17, (h, c) => h * 31 + c);
                g.Clear(Color.FromArgb(255, 60 + (hash & 0x7F), 90 + ((hash >> 8) & 0x7F), 120 + ((hash >> 16) & 0x7F)));
                g.FillEllipse(Brushes.White, 28, 16, 40, 40);
                g.FillEllipse(Brushes.White, 12, 60, 72, 60);
                bitmap.Save(png, ImageFormat.Png);
                Send(response, "image/png", png.ToArray());
            }
        }

        static Dictionary<string, object> Error(string code) { return new Dictionary<string, object> { { "code", code } }; }

        static void Reply(HttpListenerResponse response, int status, Dictionary<string, object> body, TimeSpan retryAfter = default(TimeSpan))
        {
            response.StatusCode = status;
            if (retryAfter > TimeSpan.Zero) response.AddHeader("Retry-After", ((int)Math.Ceiling(retryAfter.TotalSeconds)).ToString(CultureInfo.InvariantCulture));
            Send(response, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(json.Serialize(body)));
        }

        static void Send(HttpListenerResponse response, string type, byte[] bytes)
        {
            response.ContentType = type;
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
        }
    }
}
