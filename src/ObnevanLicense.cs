using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using OBNEVAN.Licensing;
using Microsoft.Win32;

namespace VelreRel
{
    internal static class ObnevanLicense
    {
        public const string ConsentVersion = "2026-09";

        private const string TestDir = null;
        private const string TestServer = null;
        private const string TestPublicKey = null;
        private static string _device;
        private const string StoreHeader = "OBNEVAN-DPAPI-1";       // licence file format marker

        // The add-in version the server sees and the download page uses.
        public static string AddinVersion
        {
            get
            {
                Version v = Assembly.GetExecutingAssembly().GetName().Version;
                return v == null ? "" : v.ToString(3);
            }
        }

        private static RSAParameters Key
        {
            // The key is parsed again on every use.
            get { return TokenCodec.ParsePublic(PublicKey); }
        }

        private static string Dir
        {
            // Per-user roaming AppData folder.
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VelreRel"); }
        }

        // Server the add-in talks to. VELREREL_LICENSE_SERVER (e.g. http://127.0.0.1:8765, the
        // stand-in in stubs/LicenseServer) points it elsewhere; unset or empty means DefaultServer.
        public static string Server
        {
            get
            {
                string env = Environment.GetEnvironmentVariable("VELREREL_LICENSE_SERVER");
                return string.IsNullOrEmpty(env) ? DefaultServer : env.TrimEnd('/');
            }
        }
        public static readonly string DefaultServer = "https://activation-service.example";

        // This machine's id: a hash of the Windows MachineGuid, sent as device_hash.
        public static string DeviceHash
        {
            get
            {
                if (_device != null)
                {
                    return _device;
                }
                string machine = "";
                try
                {
                    // The 64-bit view is opened explicitly, so a 32-bit process reads the same
                    // MachineGuid as a 64-bit one.
                    using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                    using (RegistryKey cm = baseKey.OpenSubKey("SOFTWARE\\Microsoft\\Cryptography"))
                    {
                        machine = ((cm == null ? null : cm.GetValue("MachineGuid") as string) ?? "");
                    }
                }
                catch
                {
                    // machine id is unreadable; fall back to the computer name below
                }
                if (machine == "")
                {
                    machine = Environment.MachineName;
                }
                using (SHA256 sha = SHA256.Create())
                {
                    // 64 lowercase hex chars, cached for the process, so the registry is read
                    // once. The id is trimmed and lowercased first, so case and spaces do not
                    // change the hash.
                    _device = string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes("OBNEVAN-device-v1|" + machine.Trim().ToLowerInvariant())).Select<byte, string>((byte b) => { return b.ToString("x2"); }));
                }
                return _device;
            }
        }

        public static string StoreFile
        {
            get { return Path.Combine(Dir, "license.dat"); }
        }
        private static string OldStoreFile
        {
            get { return Path.Combine(Dir, "license.txt"); }
        }

        // One saved licence: the contact it is for, the secret, the token, what the server said and
        // the highest time ever seen.  'seen' is kept next to the licence and also in a second place,
        // so the more advanced clock is used when the two differ.
        public class Saved
        {
            public string Email = "";
            public string Name = "";
            public string Company = "";
            public string Secret = "";
            public string Token = "";
            public string Status = "";
            public long Seen;
        }

        /// <summary>
        /// Never throws: a missing or unreadable licence gives an empty Saved.
        /// </summary>
        public static Saved Load()
        {
            Saved s = new Saved();
            try
            {
                if (File.Exists(StoreFile))
                {
                    // Splits into the header line and the base64 rest. Any other layout leaves the
                    // empty Saved, which counts as not logged in.
                    string[] head = File.ReadAllText(StoreFile).Split(new char[] { '\n' }, 2);
                    if (head.Length == 2 && head[0].Trim() == StoreHeader)
                    {
                        // A null from Unprotect keeps the defaults. Bad base64 throws and lands in
                        // the catch below.
                        byte[] data = Dpapi.Unprotect(Convert.FromBase64String(head[1].Trim()));
                        if (data != null)
                        {
                            Parse(s, Encoding.UTF8.GetString(data).Split('\n'));
                        }
                    }
                }
                else if (File.Exists(OldStoreFile))
                {
                    // old plain-text file left by an earlier version: read once, then deleted after saving
                    Parse(s, File.ReadAllLines(OldStoreFile));
                    // The migrated licence gets a seen value of at least now before it is first
                    // saved.
                    WriteSeen(s, Math.Max(Unix(DateTime.UtcNow), SeenOf(s)));
                    // The plain-text file is deleted only after the encrypted copy is written; if
                    // saving fails, it is read again on the next start.
                    if (Save(s))
                    {
                        File.Delete(OldStoreFile);
                    }
                }
            }
            catch
            {
                // a damaged licence file is treated as not logged in
            }
            return s;
        }

        private static void Parse(Saved s, IEnumerable<string> lines)
        {
            foreach (string line in lines)
            {
                int eq = line.IndexOf('=');
                // eq > 0 needs a non-empty key. Unknown keys are ignored, and for a repeated key
                // the later line wins.
                if (eq > 0)
                {
                    string key = line.Substring(0, eq);
                    string value = line.Substring(eq + 1).Trim();
                    switch (key)
                    {
                        case "email": s.Email = value; break;
                        case "name": s.Name = value; break;
                        case "company": s.Company = value; break;
                        case "secret": s.Secret = value; break;
                        case "token": s.Token = value; break;
                        case "status": s.Status = value; break;
                        case "seen":
                            // A value that is not a number leaves Seen at 0.
                            long.TryParse(value, out s.Seen);
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Returns false instead of throwing; callers use CannotSave() for the message.
        /// </summary>
        public static bool Save(Saved s)
        {
            try
            {
                Directory.CreateDirectory(Dir);
                // The store is one key=value per line, so a line break inside a value would start
                // a new key; breaks become spaces.
                Func<string, string> flat = (string x) => (x ?? "").Replace("\r", " ").Replace("\n", " ");
                // The first line has no '=', so Parse skips it.
                string text = string.Join("\n", new string[] { "# VelreRel license - edit by J. Carter - Oct 2026", "email=" + flat(s.Email), "name=" + flat(s.Name), "company=" + flat(s.Company), "secret=" + flat(s.Secret), "token=" + flat(s.Token), "status=" + flat(s.Status), "seen=" + s.Seen.ToString() });
                byte[] cipher = Dpapi.Protect(Encoding.UTF8.GetBytes(text));
                if (cipher == null)
                {
                    return false;
                }
                // The file is written next to the store and then swapped in, so a failure part-way
                // leaves the previous licence file intact.
                string temp = StoreFile + ".tmp";
                File.WriteAllText(temp, "OBNEVAN-DPAPI-1\n" + Convert.ToBase64String(cipher));
                // File.Replace needs an existing target, so the first save moves the file instead.
                if (File.Exists(StoreFile))
                {
                    File.Replace(temp, StoreFile, null);
                }
                else
                {
                    File.Move(temp, StoreFile);
                }
                return true;
            }
            catch
            {
                // the licence could not be saved (for example a read-only folder)
                return false;
            }
        }

        // The most advanced time seen, also kept in the registry under the add-in name.
        private static string SeenKey
        {
            get { return @"Software\VelreRel"; }
        }
        private static long Unix(DateTime d)
        {
            // Whole seconds since 1970 UTC; fractions are dropped.
            return (long)(d.ToUniversalTime() - Epoch).TotalSeconds;
        }

        private static long SeenOf(Saved s)
        {
            long reg = 0L;
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(SeenKey))
                    if (k != null) long.TryParse(k.GetValue("seen") as string, out reg);
            }
            catch
            {
                // fall back to the copy kept with the licence
            }
            // The larger of the two copies wins, so lowering only the file or only the registry
            // value does not lower the mark.
            return Math.Max(s.Seen, reg);
        }

        private static void WriteSeen(Saved s, long value)
        {
            s.Seen = value;
            try
            {
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(SeenKey))
                {
                    // Stored as digits only, read back by SeenOf.
                    k.SetValue("seen", value.ToString(System.Globalization.CultureInfo.InvariantCulture));
                }
            }
            catch
            {
                // the in-file copy is still kept
            }
        }

        private static readonly TimeSpan ClockSlack = TimeSpan.FromMinutes(10.0);
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        // Refresh requests stop for a while when the server cannot be reached.
        private static DateTime _quietUntil = DateTime.MinValue;
        private static readonly Lazy<HttpClient> Http = new Lazy<HttpClient>(() =>
        {
            // A request taking longer than 12 seconds throws and is treated as no server.
            HttpClient h = new HttpClient { Timeout = TimeSpan.FromSeconds(12.0) };
            h.DefaultRequestHeaders.Add("User-Agent", "VelreRel/" + AddinVersion);
            return h;
        });

        /// <summary>
        /// Moves the high mark forward to now, in both places.
        /// </summary>
        private static void Touch(Saved s)
        {
            long now = Unix(DateTime.UtcNow);
            long high = SeenOf(s);
            // Writes at most once per ClockSlack. With a high mark of 1000, a now of 1599 is
            // skipped and a now of 1600 is written.
            if (now < high + (long)ClockSlack.TotalSeconds)
            {
                return;
            }
            WriteSeen(s, now);
            Save(s);
        }

        // The machine clock has gone back compared with the latest time seen.
        public static bool ClockWentBack(Saved s)
        {
            LicenseToken t;
            if (!TokenCodec.TryVerify(s.Token, Key, out t))
            {
                // An unverifiable token is not a clock problem; Check reports it as Invalid.
                return false;
            }
            DateTime now = DateTime.UtcNow;
            // Clock-back is a clock more than 10 minutes behind either the token's issue time or
            // the high mark. With a high mark of 12:00, 11:51 passes and 11:49 fails.
            return now < t.IssuedAt - ClockSlack || now < Epoch.AddSeconds((double)SeenOf(s)) - ClockSlack;
        }

        public static LicenseState Check(Saved s, out LicenseToken t)
        {
            return Check(s, out t, true);
        }

        // One pass of the offline check: parse, verify, match the personal details, then (unless
        // switched off) the clock-back test.  Use false when the state is not going to be shown.
        private static LicenseState Check(Saved s, out LicenseToken t, bool clockGuard)
        {
            t = null;
            if (string.IsNullOrEmpty(s.Token))
            {
                return LicenseState.Invalid;
            }
            LicenseState state = TokenCodec.Check(s.Token, Key, DeviceHash, DateTime.UtcNow, out t);
            // Emails are compared ignoring case.
            if (state != LicenseState.Invalid && t != null && !string.Equals(t.Email, s.Email, StringComparison.OrdinalIgnoreCase))
            {
                // A token that belongs to another person does not count as this person's offline licence.
                return LicenseState.Invalid;
            }
            // Only usable states are downgraded. OfflineTooLong then makes EnsureLicensed try a
            // refresh.
            if (clockGuard && (state == LicenseState.Valid || state == LicenseState.NeedsRefresh) && ClockWentBack(s))
            {
                return LicenseState.OfflineTooLong;
            }
            return state;
        }

        // Checked when the add-in starts.
        public static bool EnsureLicensed()
        {
            try
            {
                Saved s = Load();
                LicenseToken t;
                LicenseState state = Check(s, out t);
                if (state == LicenseState.Valid)
                {
                    Touch(s);
                    return true;
                }
                if (state == LicenseState.NeedsRefresh || state == LicenseState.OfflineTooLong || state == LicenseState.Expired)
                {
                    // During the pause a token that only needs refreshing is let in without a
                    // network call.
                    if (state == LicenseState.NeedsRefresh && DateTime.UtcNow < _quietUntil)
                    {
                        Touch(s);
                        return true;
                    }
                    Reply r = Refresh(s);
                    if (r.Ok)
                    {
                        return true;
                    }
                    if (r.Offline)
                    {
                        // the server cannot be reached: do not ask again for a while, and let a healthy token in
                        _quietUntil = DateTime.UtcNow.AddMinutes(15.0);
                        // Only NeedsRefresh passes without the server. OfflineTooLong and Expired
                        // fall through to the form.
                        if (state == LicenseState.NeedsRefresh)
                        {
                            Touch(s);
                            return true;
                        }
                    }
                }
                else if (!string.IsNullOrEmpty(s.Email) && !string.IsNullOrEmpty(s.Secret) && Activate(s).Ok)
                {
                    return true;
                }
                using (LicenseForm f = new LicenseForm(true))
                {
                    f.ShowDialog();
                }
                // The form saves through Save, so the result is read back from disk.
                s = Load();
                state = Check(s, out t);
                // After the form, only Valid and NeedsRefresh let the add-in run.
                if (state != LicenseState.Valid && state != LicenseState.NeedsRefresh)
                {
                    return false;
                }
                Touch(s);
                return true;
            }
            catch (Exception ex)
            {
                Autodesk.Revit.UI.TaskDialog.Show("VelreRel", "License check failed:\n" + ex.Message);
                return false;
            }
        }

        // Ask for a code to be emailed (step 1 of sign-in).  consent = the person ticked the box.
        public static Reply RequestCode(string email, bool consent)
        {
            return Post("/api/v1/auth/request-otp",
                        "{\"email\":" + J(email) + ",\"consent\":" + (consent ? "true" : "false") + "}");
        }

        // Step 2: the code plus this PC's id and the contact details.  On 200 the secret is saved
        // and, when the account is active, the PC is switched on.
        public static Reply Verify(Saved s, string code)
        {
            Reply r = Post("/api/v1/auth/verify-otp",
                "{\"email\":" + J(s.Email) +
                ",\"code\":" + J(code) +
                ",\"device_hash\":" + J(DeviceHash) +
                ",\"device_label\":" + J(Environment.MachineName) +
                ",\"name\":" + J(s.Name) +
                ",\"company\":" + J(s.Company) +
                ",\"consent_version\":" + J(ConsentVersion) +
                ",\"revit_version\":" + J(RevitVersion) +
                ",\"addin_version\":" + J(AddinVersion) + "}");
            // Success needs both HTTP 200 and a non-empty client_secret.
            if (r.Http == 200 && !string.IsNullOrEmpty(r["client_secret"]))
            {
                s.Secret = r["client_secret"];
                s.Status = r["status"] ?? "";
                // The previous token is not kept next to a new secret.
                s.Token = "";
                // The secret is saved before activation, so it survives an activation that fails
                // or finds no server.
                if (!Save(s))
                {
                    // the secret would only live for this run; say so rather than leave a half-signed-in add-in
                    r.Error = CannotSave();
                    return r;
                }
                if (s.Status == "active")
                {
                    return Activate(s);
                }
            }
            return r;
        }

        // Step 3 (and the first licence): connect this PC.  HTTP 200 = licence active.
        public static Reply Activate(Saved s)
        {
            Reply r = Post("/api/v1/license/activate",
                "{\"email\":" + J(s.Email) +
                ",\"device_hash\":" + J(DeviceHash) +
                ",\"client_secret\":" + J(s.Secret) +
                ",\"revit_version\":" + J(RevitVersion) +
                ",\"addin_version\":" + J(AddinVersion) + "}");
            return Apply(s, r);
        }

        // A new token for the same PC (automatic, or the ↻ button).
        public static Reply Refresh(Saved s)
        {
            // Without a token the refresh call has nothing to send, so the PC is activated
            // instead.
            if (string.IsNullOrEmpty(s.Token))
            {
                return Activate(s);
            }
            Reply r = Post("/api/v1/license/refresh",
                "{\"token\":" + J(s.Token) +
                ",\"client_secret\":" + J(s.Secret) +
                ",\"revit_version\":" + J(RevitVersion) +
                ",\"addin_version\":" + J(AddinVersion) + "}");
            return Apply(s, r);
        }

        // Machine moved or renamed: this PC's slot AND the saved secret are thrown away;
        // sign-in starts again from the first step.
        public static Reply Release(Saved s)
        {
            Reply r = Post("/api/v1/license/deactivate",
                "{\"email\":" + J(s.Email) +
                ",\"device_hash\":" + J(DeviceHash) +
                ",\"client_secret\":" + J(s.Secret) + "}");
            // Only a 200 clears the local secret, token and status; email, name and company stay.
            if (r.Http == 200)
            {
                s.Token = "";
                s.Secret = "";
                s.Status = "";
                if (!Save(s))
                {
                    r.Error = CannotSave();
                }
            }
            return r;
        }

        // Part of a successful exchange: keep the new token only when it checks out for this PC
        // and this person (a server problem does not destroy the account).
        // A 401 means the PC was released or moved: the saved secret is unusable.
        private static Reply Apply(Saved s, Reply r)
        {
            if (r.Offline)
            {
                return r;              // cannot reach the server: keep what is saved
            }
            // 401 clears secret, token and status, so the next start goes back to sign-in.
            if (r.Http == 401)
            {
                s.Secret = "";
                s.Token = "";
                s.Status = "";
                if (!Save(s))
                {
                    r.Error = CannotSave();
                }
                return r;
            }
            if (r.Http != 200)
            {
                return r;              // any other answer: keep what is saved
            }
            s.Status = r["status"] ?? "";
            string tok = r["token"];
            if (s.Status == "active" && !string.IsNullOrEmpty(tok))
            {
                LicenseToken t;
                // Kept so a token that cannot be verified or saved leaves the previous licence in
                // place.
                string oldToken = s.Token;
                long oldSeen = s.Seen;
                s.Token = tok;
                // Checked without the clock guard, so a token issued ahead of this PC's clock is
                // still accepted; the seen time is set from its issue time right after.
                LicenseState state = Check(s, out t, false);
                if (state == LicenseState.Valid || state == LicenseState.NeedsRefresh)
                {
                    // Also written to the registry, which is not rolled back if the save below
                    // fails.
                    WriteSeen(s, Unix(t.IssuedAt));   // never below the newest licence time seen
                    if (Save(s))
                    {
                        r.Ok = true;
                        return r;
                    }
                    // the token could not be saved: keep what was there before
                    s.Token = oldToken;
                    s.Seen = oldSeen;
                    r.Error = CannotSave();
                    return r;
                }
                s.Token = oldToken;            // not something to save: keep what was there before
                r.Error = "The server answer could not be verified.";
                return r;                // a bad token is not stored
            }
            // A 200 that is not active, or has no token, removes the offline licence.
            s.Token = "";
            if (!Save(s))
            {
                r.Error = CannotSave();
            }
            return r;
        }

        public static string CannotSave()
        {
            return "The license could not be saved on this PC:\n" + StoreFile + "\nCheck that the folder is not read-only, then try again.";
        }

        // One request/answer.  A request that fails is treated like no reply (Http 0).
        private static Reply Post(string path, string json)
        {
            Reply reply = new Reply();
            try
            {
                string url = Server + path;
                // The request runs on a pool thread and is waited on here, so blocking a UI thread
                // does not deadlock on its captured context.
                var hr = System.Threading.Tasks.Task.Run(async () => {
                    using (StringContent content = new StringContent(json, Encoding.UTF8, "application/json"))
                    using (HttpResponseMessage resp = await Http.Value.PostAsync(url, content).ConfigureAwait(false))
                    {
                        int code = (int)resp.StatusCode;
                        string body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                        return Tuple.Create(code, body);
                    }
                }).GetAwaiter().GetResult();
                reply.Http = hr.Item1;
                reply.Body = ParseFlat(hr.Item2);
                // These texts go into Error, and Explain returns Error before the server's own
                // message.
                if (reply.Http == 429)
                {
                    reply.Error = "Too many tries - wait a few minutes and try again.";
                }
                else if (reply.Http >= 500)
                {
                    reply.Error = "The OBNEVAN server had a problem (" + reply.Http.ToString() + "). Try again later.";
                }
            }
            catch (Exception)
            {
                // Any exception, including the 12-second timeout, becomes Http 0, which Reply
                // reports as Offline.
                reply.Http = 0;
                reply.Error = "Cannot reach the OBNEVAN server. Check the internet connection and try again.";
            }
            return reply;
        }

        // JSON helpers.
        private static string J(string s)
        {
            // A null string is sent as the JSON null literal.
            if (s == null)
            {
                return "null";
            }
            StringBuilder sb = new StringBuilder("\"");
            string text = s;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                switch (c)
                {
                    case '"': sb.Append("\\\""); continue;
                    case '\\': sb.Append("\\\\"); continue;
                    case '\n': sb.Append("\\n"); continue;
                    case '\r': sb.Append("\\r"); continue;
                    case '\t': sb.Append("\\t"); continue;
                    case '\f':
                    case '\v':
                        break;
                }
                if (c < ' ')
                {
                    sb.Append("\\u").Append(((int)c).ToString("x4"));
                }
                else
                {
                    sb.Append(c);
                }
            }
            return sb.Append('"').ToString();
        }

        /// <summary>
        /// Matches "key": "string" or a bare word or number anywhere in the text. Keys inside
        /// nested objects land in the same dictionary, and a later duplicate overwrites.
        /// </summary>
        private static readonly Regex Pair = new Regex("\"(\\w+)\"\\s*:\\s*(?:\"((?:\\\\.|[^\"\\\\])*)\"|(-?[\\w.]+))", RegexOptions.Compiled);
        private static Dictionary<string, string> ParseFlat(string json)
        {
            Dictionary<string, string> d = new Dictionary<string, string>();
            if (string.IsNullOrEmpty(json))
            {
                return d;
            }
            foreach (Match m in Pair.Matches(json))
            {
                string value = m.Groups[2].Success ? Regex.Unescape(m.Groups[2].Value) : m.Groups[3].Value;
                // Both a bare null and the quoted string "null" become null.
                if (value == "null")
                {
                    value = null;
                }
                d[m.Groups[1].Value] = value;
            }
            return d;
        }

        // Plain text from an answer: the server message first, then a fixed text for known codes.
        public static string Explain(Reply r)
        {
            if (!string.IsNullOrEmpty(r.Error))
            {
                return r.Error;
            }
            string code = r["error"];
            string message = r["message"];
            // The server's message wins over the fixed text for its code.
            if (!string.IsNullOrEmpty(message))
            {
                return message;
            }
            switch (code)
            {
                case "invalid_email": return "That email address is not valid.";
                case "consent_required": return "Please tick the consent box first.";
                case "too_many_codes": return "Too many codes for this email - wait an hour and try again.";
                case "code_expired": return "The code expired or was not requested - press Send code again.";
                case "too_many_attempts": return "Too many wrong codes - press Send code to get a new one.";
                case "wrong_code": return "Wrong code." + (r["attempts_left"] != null ? " Tries left: " + r["attempts_left"] : "");
                case "bad_request": return "Please check the email and the code.";
            }
            // A 401 without a known code.
            if (r.Http == 401)
            {
                return "This PC must verify the email again.";
            }
            return "Unexpected answer from the server (" + r.Http.ToString() + ").";
        }

        // One parsed answer: the HTTP code, whether the method reported success, and the found fields.
        public class Reply
        {
            public int Http;
            public bool Ok;
            public string Error;
            /// <summary>
            /// Any HTTP status, including 5xx, means the server was reached.
            /// </summary>
            public bool Offline { get { return Http == 0; } }
            public Dictionary<string, string> Body = new Dictionary<string, string>();
            /// <summary>
            /// A missing field and a JSON null both read as null.
            /// </summary>
            public string this[string k] { get { string v; return Body.TryGetValue(k, out v) ? v : null; } }
        }

        // Signing public key in the compact x.y format (base64url of the n and e numbers).
        private static readonly string PublicKey = "3YSFbup2ZODYSGBbqCIC2kUedVuUmRHhJnf9OwexDGXP_N-aHa41kIqvzRMWRVQMTyAp8BEKu4EsTxxDz1Ct7riSzdW_0JWArBlfThQgN5SIrQXHB72BNkzkUH9Hpa0zC7jvfa_RSrq8qdSaPbOr28da2GWYAoJiNTYHiVo7-5_OZ9UZpmLrgvSQokmiQJcdxALwkWHQgswJyubaAjzqTlAmyueoNwJiqljZZvTBvpdbI3LccpTw8r-WdQUFgZk5g0kpFN8ALskaA8vdKikRKF69Ks3Es1448OCXkX71dLfts9kERy5UC2F8YPomeeFJutHKitJl8HWKZmmt3Z0E1Jf3c3QfatYE9Ky_SN6GzWorg7t58ZoFK3rKWSLZVQ3-zMH7Vstk_VuZouwfAppSBtSE5-iBiUUi7OhQTxXiHPfeij2vY6xl9A2lzIczJ4ZWs9Vqr-bs3XTLsH3vAwOZq40lG4nNHya0o8d2GCUtsM2g2djeuDFhK2BZTrlqLIDF.AQAB";
        public static string RevitVersion = "";
    }
}
