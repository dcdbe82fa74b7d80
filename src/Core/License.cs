using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;

namespace VALMEVO.Core
{
    /// <summary>Checks valmeVo licence keys. Each key is signed with the licensing server's private key
    /// and verified here with the public key. The key on file, and this computer's activation, are
    /// kept in license.json.</summary>
    public static class License
    {
        /// <summary>Public half of the licensing-server key.</summary>
        const string PublicKey = "<RSAKeyValue><Modulus>40rxmFAFCbfu3tFcm9tjv7XBIz/zfJBxkAMymRbHYsP3h6W/lwXu2z/Q10G4QhAh0bF5lOYjUGhEBLgc88lu0GTvJMGZ+mxXhpFYlGg2+GI1O52UtKWt+lZytlYmHxBOKQsBjIfd1v6oUfdYpUzkpwFbpX0dac9wpcO+OyIPHLa1NS0HBZaEwNU9jBt0QowzipwqVetvCZQvPReZ4I8SqzKYPs/cJR952LofkusqAe/8rEDHHLIL27wgIjdYoExWmQANgHqhJyQvP1IYSrOFU36KNDnI3WnDUg8qw3NeMvyVX+erMg7c1fWMbow1lQ+uaiQ7F3S8J4MafbEyPFONcQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
        /// <summary>A second public key; keys signed with its private half are accepted too.</summary>
        const string SheetKey = "<RSAKeyValue><Modulus>lSs7TkPP5Oy2ZIyyySRi5McT/vqbl3S1pkm4uvxIxbu3s9eCLD/2DgwQKnDsMvGFQ4DDFSwsTTq6dGiq7vhns35I2521iQtjEoX6BjPHl9AknsHssq0lX40QrUmqkq8LfR/hKrMYXWEcvpS5tmNxZvt3ZKG0p+s6YVE6Ovn/QFjk/0P3OvDttbQL4CEuxCN9vmXPB8SaB/kruGOYRKqhAC4MBUcm1vavgkAnLgj93Xo3sSb9I0EwxHFmasvUr6hg1T+ZKAYD02eMhzgwM4oRNVdFruiVV+n3kgMuQ8BlaQL8LNLgNgIWHr9tSrWuakyxzXA+vKhJ4zgfDZ6wFHQHWw==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
        /// <summary>
        /// A key has the form VALMEVO1.&lt;payload&gt;.&lt;signature&gt;, where payload and
        /// signature are base64 text.
        /// </summary>
        const string Prefix = "VALMEVO1";           // every valmeVo licence key starts VALMEVO1.

        public const string Title = "valmeVo - License";
        /// <summary>Where every licence message points users for help.</summary>
        public const string Contact = "support.example";

        /// <summary>
        /// Both limits apply to the connect and the read/write timeouts alike.
        /// </summary>
        const int ActivateMs = 10000;
        const int CheckinMs = 10000;

        static string FilePath => Path.Combine(Storage.Dir, "license.json");

        static byte[] B64(string s)
        {
            // Padding is restored before decoding. A 6-character string gets (4 - 6 % 4) % 4 = 2
            // '=', and an 8-character string gets none.
            s = s.Replace('-', '+').Replace('_', '/');   // accept url-safe keys as well as standard base64
            return Convert.FromBase64String(s + new string('=', (4 - s.Length % 4) % 4));
        }

        // --- what a licence key is ----------------------------------------------------------

        /// <summary>Checks that the licence key has not been altered and returns what it says.</summary>
        public static LicenseInfo Parse(string key)
        {
            // Strip whitespace, not just the ends: a copied or wrapped key often has
            // spaces or line-breaks in it, which would make the check fail.
            var sb = new StringBuilder();
            // A null key becomes empty and fails the prefix test below with FormatException.
            foreach (char c in key ?? "") if (!char.IsWhiteSpace(c)) sb.Append(c);
            string whole = sb.ToString();
            var parts = whole.Split('.');
            if (parts.Length != 3 || parts[0] != Prefix)
                throw new FormatException("That isn't a valmeVo license key.");

            JObject license = null;                      // a key signed for either public key is accepted
            try
            {
                var data = B64(parts[1]);
                var sig = B64(parts[2]);
                // PublicKey is tried first. The first key whose signature verifies decides, and
                // the loop stops there.
                foreach (var xml in new[] { PublicKey, SheetKey })
                using (var rsa = RSA.Create())
                {
                    rsa.FromXmlString(xml);
                    // The signature is checked over the raw payload bytes before anything is
                    // parsed, so unverified content is never read.
                    if (!rsa.VerifyData(data, sig, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) continue;
                    license = JObject.Parse(Encoding.UTF8.GetString(data));
                    break;
                }
            }
            catch (Exception) { license = null; }
            // Bad base64, bad JSON, no verifying key and a payload without "id" all end in the
            // same FormatException.
            if (license == null || string.IsNullOrEmpty((string)license["id"]))
                throw new FormatException("That license key isn't valid. Copy the whole key from your email, or ask " + Contact + " for a new one.");

            // Missing fields become "", except Id. Key keeps the whitespace-stripped text, which
            // is what gets saved to license.json.
            return new LicenseInfo
            {
                Id = (string)license["id"],
                Name = (string)license["name"] ?? "",
                Email = (string)license["email"] ?? "",
                Firm = (string)license["firm"] ?? "",
                Issued = (string)license["issued"] ?? "",
                Expires = (string)license["expires"] ?? "",
                Machine = (string)license["machine"] ?? "",
                Key = whole
            };
        }

        // --- using a key ---------------------------------------------------------------

        static DateTime? ExpiryDate(LicenseInfo lic)
        {
            DateTime expiry;
            // Only the exact yyyy-MM-dd form parses; anything else gives null, which DaysLeft
            // treats as expired.
            return DateTime.TryParseExact(lic.Expires, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out expiry)
                ? (DateTime?)expiry : null;
        }

        /// <summary>
        /// An empty machine field means the key works on any computer.
        /// </summary>
        static bool ForThisComputer(LicenseInfo lic) => lic.Machine.Length == 0 || lic.Machine == MachineId();

        /// <summary>How many days the licence has left - negative once it has expired. (A key
        /// without a readable expiry date counts as expired - -1.)</summary>
        public static int DaysLeft(LicenseInfo lic)
        {
            var expiry = ExpiryDate(lic);
            // Today is date-only, so the difference is whole days. An expiry of today gives 0 and
            // is still valid; yesterday gives -1.
            return expiry.HasValue ? (int)(expiry.Value - Today()).TotalDays : -1;
        }

        static string ShortDate(LicenseInfo lic)
        {
            var expiry = ExpiryDate(lic);
            return expiry.HasValue ? expiry.Value.ToString("MMM d", CultureInfo.InvariantCulture)
                                   : !string.IsNullOrEmpty(lic.Expires) ? lic.Expires : "?";
        }

        /// <summary>One line saying who the licence is to, and how long it has left.</summary>
        public static string Label(LicenseInfo lic)
        {
            // Empty parts are left out, so a licence with no firm shows no stray comma.
            string who = string.Join(", ", new[] { lic.Name, lic.Firm }.Where(x => !string.IsNullOrEmpty(x)));
            int left = DaysLeft(lic);
            // Zero reads as "last day", since the key is still valid that day.
            string today = left == 1 ? "1 day left" : left == 0 ? "last day" : left + " days left";
            return "Licensed to " + who + "  ·  " + today + " (until " + ShortDate(lic) + ")";
        }

        // --- activation -----------------------------------------------------------------

        /// <summary>The licensing server that registrations, activations and check-ins are posted to.
        /// Left empty, no calls are made and every activation counts as ok.</summary>
        public static string Server =
            "https://script.google.com/macros/s/<SCRIPT_ID>/exec";

        public static readonly string MsgLocked =
            "This license key is already in use on another computer.\n\nEach key works on one computer. If you've moved to a new computer, contact " + Contact + ".";
        public static readonly string MsgRevoked =
            "This valmeVo license has been turned off.\n\nContact " + Contact + ".";
        public static readonly string MsgOffline =
            "valmeVo needs an internet connection the first time it's used on a computer, to activate your license. Connect and try again.";
        public static readonly string MsgOtherComputer =
            "That license key was made for another computer. Register this computer with your name and email instead.";

        public static Func<string> MachineId = DefaultMachineId;   // replaceable, e.g. to pin a fixed id
        public static Func<DateTime> Today = () => DateTime.Today; // replaceable, e.g. to pin a fixed date

        /// <summary>The version reported to the licensing server.</summary>
        public static string ValmevoVersion = typeof(License).Assembly.GetName().Version.ToString(3);

        // Check-ins run in the background; this is the last one started.
        public static Task LastCheckIn = Task.CompletedTask;

        // --- asking for a key -----------------------------------------------------------

        /// <summary>Ask until they give a key for this computer, or give up.</summary>
        public static LicenseInfo AskForKey(string why, ILicenseUi ui)
        {
            // Loops until a usable key is given or the user cancels. Each rejection reason becomes
            // the next prompt's text.
            while (true)
            {
                string text = ui.AskForKey(why);
                if (string.IsNullOrWhiteSpace(text)) return null;      // cancelled
                LicenseInfo lic;
                try { lic = Parse(text); } catch (FormatException ex) { why = ex.Message; continue; }
                // Expiry is checked before the machine, the opposite order to SavedLicense.
                if (DaysLeft(lic) < 0) { why = "That key expired on " + ShortDate(lic) + ". Contact " + Contact + " for a new one."; continue; }
                if (!ForThisComputer(lic)) { why = MsgOtherComputer; continue; }
                var reg = Load();
                reg["key"] = lic.Key;
                // An activation is kept only when it belongs to the same licence id; otherwise the
                // next Check activates afresh.
                string activationLicense = (string)reg["activation"]?["license"];
                if (activationLicense != lic.Id)
                    reg.Remove("activation");                          // a different key gets its own activation
                // The key is saved without contacting the server; activating it is left to Check.
                Save(reg);
                return lic;
            }
        }

        /// <summary>Asks for a new key to replace the one on file.</summary>
        public static LicenseInfo ChangeKey(ILicenseUi ui) => AskForKey("Paste your new valmeVo license key.", ui);

        /// <summary>Returns the licence for this computer, or null if there is none, it is locked or
        /// revoked, or it could not be activated. Online calls time out after 10s, so there is no
        /// freezing up if the net is gone.</summary>
        /// <param name="checkin">Sends the check-in on its own thread (<see cref="LastCheckIn"/>) and returns at once.</param>
        public static LicenseInfo Check(ILicenseUi ui, string revitUser, string revitVersion, bool checkin = true)
        {
            var (lic, why) = SavedLicense();
            if (lic == null)
            {
                // Register reports ok only after it has saved and activated a key, so Check
                // returns at once. A pasted key comes back with ok false and falls through to
                // activation below.
                var (licensed, ok) = Register(why, ui, revitUser, revitVersion);   // why: "welcome", or what the saved key was wrong with
                lic = licensed;
                if (lic == null || ok) return lic;                     // ok: already activated - no second check
            }
            var activation = Load()["activation"] as JObject ?? new JObject();
            // Counted means this computer already holds an activation record for this licence id
            // under the current machine id.
            bool counted = (string)activation["license"] == lic.Id && (string)activation["machine"] == MachineId();
            // A saved ok status needs no blocking call. The background check-in may later
            // overwrite that status.
            if (counted && (string)activation["status"] == "ok")
            {
                if (checkin) CheckIn(lic, Payload(lic, "open", revitUser, revitVersion));
                return lic;
            }
            // A licence with no record sends "activate". A recorded one whose status is not ok
            // sends "open" to ask again.
            string result = Post(Payload(lic, counted ? "open" : "activate", revitUser, revitVersion), ActivateMs);
            if (result == "ok") { SetActivation(lic, "ok"); return lic; }
            // Locked and revoked are saved, but because the status is not ok, every later Check
            // posts again.
            if (result == "locked" || result == "revoked") { SetActivation(lic, result); ui.Alert(result == "locked" ? MsgLocked : MsgRevoked); return null; }
            // The server could not be reached, so the saved status chooses the message; any saved
            // status other than locked reads as revoked.
            if (counted) ui.Alert((string)activation["status"] == "locked" ? MsgLocked : MsgRevoked); // the saved status says why
            else ui.Alert(MsgOffline);                                                      // never connected: they need the internet first
            return null;
        }

        // --- registering: name and email, no key ------------------------------------

        /// <summary>What was last registered on this computer - filled back into the form next time.</summary>
        static Registration LastRegistration()
        {
            var last = new Registration();
            try
            {
                // A missing or bad key on file throws FormatException, and the form then starts
                // blank.
                var lic = Parse((string)Load()["key"]);
                if (ForThisComputer(lic)) last = new Registration { Name = lic.Name, Email = lic.Email, Firm = lic.Firm };
            }
            catch (FormatException) { }
            return last;
        }

        /// <summary>Asks for a name and email and registers this computer with the licensing server,
        /// which replies with a key. Returns <c>(lic, ok)</c>: ok is true once the key is saved and
        /// activated here, so <see cref="Check"/> doesn't ask the server a second time; a key pasted
        /// instead comes back with ok false.</summary>
        public static (LicenseInfo, bool) Register(string why, ILicenseUi ui, string revitUser, string revitVersion)
        {
            // The form is pre-filled only from a key on file that covers this computer.
            var last = LastRegistration();
            LicenseInfo lic;
            while (true)
            {
                var reg = ui.AskToRegister(why, last);                   // what was last typed comes back first
                if (reg == null) return (null, false);                   // cancelled
                if (reg.HaveKey) return (AskForKey("Paste the license key you were sent.", ui), false);
                reg.Name = (reg.Name ?? "").Trim();
                reg.Email = (reg.Email ?? "").Trim();
                reg.Firm = (reg.Firm ?? "").Trim();
                last = reg;
                int at = reg.Email.IndexOf('@');
                if (reg.Name.Length == 0 || at < 1 || reg.Email.IndexOf('.', at) < 0 || reg.Email.Contains(" "))
                { why = "Enter your name and your email address."; continue; }   // what was typed is still in the form
                var shown = new LicenseInfo { Name = reg.Name, Email = reg.Email, Firm = reg.Firm };
                // With no Server the result stays null and the offline message is shown.
                var result = string.IsNullOrEmpty(Server) ? null : PostJson(Payload(shown, "register", revitUser, revitVersion), ActivateMs);
                string status = (string)result?["status"];
                // Revoked ends registration at once; every other failure asks again.
                if (status == "revoked") { ui.Alert(MsgRevoked); return (null, false); }
                lic = null;
                if (status == "ok")
                {
                    try { lic = Parse((string)result["key"]); }
                    catch (FormatException) { }
                }
                // A returned key made for a different machine is not accepted, and the loop asks
                // again.
                if (lic != null && ForThisComputer(lic)) break;          // registered - or this computer already held a key
                why = result == null ? MsgOffline
                    : "valmeVo couldn't register you just now. Try again in a minute, or contact " + Contact + ".";
            }
            var st = Load();
            st["key"] = lic.Key;
            Save(st);
            // The server's ok counts as the activation, so Check does not post a second time.
            SetActivation(lic, "ok");
            return (lic, true);
        }

        // --- talking to the licensing server ---------------------------------------------

        public static JObject Payload(LicenseInfo lic, string evt, string revitUser, string revitVersion) =>
            new JObject
            {
                ["event"] = evt,
                ["license"] = lic.Id,
                ["name"] = lic.Name,
                ["email"] = lic.Email,
                ["firm"] = lic.Firm,
                ["expires"] = lic.Expires,
                ["machine"] = MachineId(),
                ["computer"] = Environment.MachineName,
                ["windows_user"] = Environment.UserName,
                ["domain"] = Environment.UserDomainName,
                ["revit_user"] = revitUser ?? "",
                ["revit_version"] = revitVersion ?? "",
                ["valmevo_version"] = ValmevoVersion
            };

        /// <summary>Posts to the licensing server; returns its reply - ok, locked or revoked - or
        /// null if it can't be reached or replies otherwise. With no Server set, always ok.</summary>
        static string Post(JObject payload, int timeoutMs)
        {
            if (string.IsNullOrEmpty(Server)) return "ok";      // not set up: nothing to count
            var result = (string)PostJson(payload, timeoutMs)?["status"];  // null if it can't be reached
            // Any other status string is reduced to null, the same as an unreachable server.
            return result == "ok" || result == "locked" || result == "revoked" ? result : null;
        }

        /// <summary>Posts to the licensing server and returns its JSON reply, or null if it can't be
        /// reached. (Google Apps Script replies with a redirect, which the request follows.)</summary>
        static JObject PostJson(JObject payload, int timeoutMs)
        {
            try
            {
                // The |= adds TLS 1.2 without removing protocols already enabled. The setting
                // applies to the whole process.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;   // older defaults may not offer TLS 1.2
                byte[] body = Encoding.UTF8.GetBytes(payload.ToString(Newtonsoft.Json.Formatting.None));
                var req = (HttpWebRequest)WebRequest.Create(Server);
                req.Method = "POST";
                req.ContentType = "text/plain; charset=utf-8";
                req.Timeout = timeoutMs;
                req.ReadWriteTimeout = timeoutMs;
                req.AllowAutoRedirect = true;                     // Google Apps Script replies via a redirect
                req.ContentLength = body.Length;
                // The body is written in one piece, matching the ContentLength set above.
                using (var stream = req.GetRequestStream()) stream.Write(body, 0, body.Length);
                string text;
                using (var res = req.GetResponse())
                using (var reader = new StreamReader(res.GetResponseStream(), Encoding.UTF8)) text = reader.ReadToEnd();
                // A reply that is not JSON throws here and becomes null below.
                return JObject.Parse(text);
            }
            catch (Exception) { return null; }                            // offline, or a bad reply - valmeVo carries on
        }

        /// <summary>Tells the server this computer opened valmeVo again, in the background, and saves
        /// the status it replies with.</summary>
        static void CheckIn(LicenseInfo lic, JObject payload)
        {
            // Each call replaces LastCheckIn. An earlier check-in still running is not awaited.
            LastCheckIn = Task.Run(() =>
            {
                string result = Post(payload, CheckinMs);
                // Only ok, locked or revoked overwrite the saved status.
                if (result == null) return;                               // offline: keep what was saved
                try
                {
                    var st = Load();
                    var activation = st["activation"] as JObject;
                    // Only the activation of the same licence is updated. If the key changed while
                    // the check-in ran, its reply is dropped.
                    if (activation != null && (string)activation["license"] == lic.Id)
                    {
                        activation["status"] = result;
                        activation["checked"] = Stamp();
                        Save(st);
                    }
                }
                catch (Exception) { }
            });
        }

        // --- what is saved on this computer (license.json) ------------------------------

        static JObject Load() => JsonFile.Read<JObject>(FilePath) ?? new JObject();

        static void Save(JObject st) => JsonFile.Write(FilePath, st);

        static string Stamp() => DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);

        static void SetActivation(LicenseInfo lic, string status)
        {
            var st = Load();
            // Replaces the whole activation record, stamped with local time.
            st["activation"] = new JObject { ["license"] = lic.Id, ["machine"] = MachineId(), ["status"] = status, ["checked"] = Stamp() };
            Save(st);
        }

        /// <summary>The key on file covers this computer and hasn't expired, or says why not.</summary>
        static (LicenseInfo, string) SavedLicense()
        {
            string key = (string)Load()["key"];
            // Each null comes with the reason that Register shows as its prompt text.
            if (string.IsNullOrEmpty(key)) return (null, "Welcome to valmeVo. Enter your details to start using it on this computer.");
            LicenseInfo lic;
            try { lic = Parse(key); }
            catch (FormatException) { return (null, "Your saved license isn't valid. Register again below."); }
            // The machine is checked before expiry, so an expired key made for another computer
            // reports the machine.
            if (!ForThisComputer(lic)) return (null, "valmeVo isn't registered on this computer yet. Enter your details to start.");
            if (DaysLeft(lic) < 0) return (null, "Your valmeVo license expired on " + ShortDate(lic) + ". Register again to renew it.");
            return (lic, "");
        }

        /// <summary>A stable id for this computer: a hash of Windows' MachineGuid, or of the
        /// computer name if that can't be read.</summary>
        static string DefaultMachineId()
        {
            string guid = "";
            try
            {
                // The 64-bit view means a 32-bit process reads the same MachineGuid.
                using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (var crypto = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                    guid = crypto?.GetValue("MachineGuid") as string ?? "";
            }
            catch (Exception) { }
            // Lowercased before hashing, so a change in case alone does not change the id.
            if (guid.Length == 0) guid = Environment.MachineName;
            using (var sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(guid.ToLowerInvariant()));
                // The first 16 hex characters (8 bytes) of the hash, uppercase, after "PC-".
                return "PC-" + BitConverter.ToString(hash).Replace("-", "").Substring(0, 16);
            }
        }
    }
}
