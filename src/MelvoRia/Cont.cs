/*
 * Keeps the user's license-server account and exchanges JSON with the server over HTTP. Login and
 * Refresh go through Http, copy the reply into an Account with Fill, stamp the check time and
 * store it with Save; Load reads it back. The file is key=value text encrypted with Windows DPAPI
 * for the current user, so Load and Save must agree on keys, format and entropy. Account then
 * derives Premium from the payment date and from how recently the server confirmed it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using PelvoTor;

namespace MelvoRia
{
    /// <summary>Contul de pe serverul de licente: e-mail + parola, plus ce servește serverul.</summary>
    public class Account
    {
        public string Email = "";
        public string Name = "";
        public string Token = "";
        public long PremiumUntil;          // pana cand e platit Premium, ca unix seconds / 0 = nu a plătit
        public DateTime CheckedAt = DateTime.MinValue;   // când am aflat asta de la server, local

        /// <summary>
        /// An empty token means signed out; Refresh clears it on a 401.
        /// </summary>
        public bool LoggedIn { get { return Token.Length > 0; } }

        public DateTime PremiumUntilLocal { get { return Unix.AddSeconds(PremiumUntil).ToLocalTime(); } }

        /// <summary>Data pana la care e platit Premium e in viitor.</summary>
        public bool HasPaid
        {
            // The comparison is done in UTC, so the time zone does not shift the expiry.
            get { return PremiumUntil > 0 && Unix.AddSeconds(PremiumUntil) > DateTime.UtcNow; }
        }

        /// <summary>Ultima verificare reusita cu serverul e mai veche de GraceDays zile.</summary>
        public bool OfflineTooLong { get { return (DateTime.Now - CheckedAt).TotalDays > GraceDays; } }

        /// <summary>Premium real pe calculator: cont + plata + verificare recenta cu serverul.</summary>
        public bool IsPremium { get { return LoggedIn && HasPaid && !OfflineTooLong; } }

        /// <summary>Zile in care programul pastreaza Premium dupa ultima verificare reusita cu serverul.</summary>
        public const int GraceDays = 7;

        /// <summary>
        /// The Unix epoch, used to turn PremiumUntil seconds into a DateTime.
        /// </summary>
        readonly static DateTime Unix = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        public string UntilText
        {
            get
            {
                // Without a payment date the text is empty; otherwise it shows the local
                // day.month.year, then ora and hours:minutes.
                if (PremiumUntil <= 0) return "";
                DateTime d = PremiumUntilLocal;
                return d.ToString("dd.MM.yyyy") + " ora " + d.ToString("HH:mm");
            }
        }

        public string DisplayName { get { return Name.Length > 0 ? Name : Email; } }
    }

    /// <summary>Client minimal pentru serverul de licente.</summary>
    public static class Cont
    {
        static string FilePath
        {
            get { return Path.Combine(Licensing.AppDataDir, "cont.dat"); }
        }

        /// <summary>
        /// Any failure, such as a file from another user or different entropy, or corrupt data,
        /// yields a fresh Account. That account has no token and a CheckedAt of MinValue, so it is
        /// never Premium.
        /// </summary>
        public static Account Load()
        {
            Account a = new Account();
            try
            {
                if (!File.Exists(FilePath)) return a;
                string clear = Encoding.UTF8.GetString(ProtectedData.Unprotect(
                    File.ReadAllBytes(FilePath), Entropy, DataProtectionScope.CurrentUser));
                foreach (string line in clear.Split('\n'))
                {
                    int e = line.IndexOf('=');
                    // Skips lines that have no '=' or an empty key; only the first '=' splits, so
                    // a value may contain more.
                    if (e <= 0) continue;
                    string k = line.Substring(0, e);
                    string v = line.Substring(e + 1).TrimEnd('\r');
                    switch (k)
                    {
                        case "Email": a.Email = v; break;
                        case "Nume": a.Name = v; break;
                        case "Token": a.Token = v; break;
                        // An unparsable value leaves 0, which means no payment.
                        case "PremiumPana": long.TryParse(v, out a.PremiumUntil); break;
                        case "Verificat":
                        {
                            long ticks;
                            // The value is stored as UTC ticks and turned back into local time,
                            // matching the DateTime.Now that Fill writes.
                            if (long.TryParse(v, out ticks)) a.CheckedAt = new DateTime(ticks, DateTimeKind.Utc).ToLocalTime();
                            break;
                        }
                    }
                }
            }
            catch (Exception) { return new Account(); }
            return a;
        }

        /// <summary>
        /// CR and LF inside values become spaces so each field stays on one line for Load. Numbers
        /// use the invariant culture so they parse on any locale.
        /// </summary>
        public static void Save(Account a)
        {
            StringBuilder sb = new StringBuilder();
            Action<string, string> put = delegate(string k, string v)
            {
                sb.Append(k).Append('=').Append((v ?? "").Replace("\r", " ").Replace("\n", " ")).Append('\n');
            };
            put("Email", a.Email); put("Nume", a.Name); put("Token", a.Token);
            put("PremiumPana", a.PremiumUntil.ToString(CultureInfo.InvariantCulture));
            put("Verificat", a.CheckedAt.ToUniversalTime().Ticks.ToString(CultureInfo.InvariantCulture));
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllBytes(FilePath, ProtectedData.Protect(Encoding.UTF8.GetBytes(sb.ToString()), Entropy,
                DataProtectionScope.CurrentUser));
        }

        /// <summary>
        /// Ends the server session when there is a token, ignoring the result, then deletes the
        /// local file regardless. The Account object itself is left unchanged.
        /// </summary>
        public static void Logout(Account a)
        {
            if (a != null && a.LoggedIn)
            {
                string r, e;
                Http("POST", Server + "/api/iesire", a.Token, "{}", out r, out e);
            }
            try { if (File.Exists(FilePath)) File.Delete(FilePath); } catch (Exception) { }
        }

        /// <summary>null la succes, altfel mesajul de aratat userului. Tokenul e in Account.</summary>
        public static string Login(string email, string password, out Account a)
        {
            a = null;
            // Js quoting keeps the JSON valid when the e-mail or password contains quotes,
            // backslashes or control characters.
            string body = "{\"email\":" + Js(email) + ",\"parola\":" + Js(password) +
                          ",\"dispozitiv\":" + Js(Environment.MachineName) + "}";
            string resp, err;
            int code = Http("POST", Server + "/api/login", null, body, out resp, out err);
            if (code != 200) return ErrorText(code, resp, err);
            Dictionary<string, object> d = MiniJson.Parse(resp) as Dictionary<string, object>;
            // A 200 reply without a token counts as a failure and leaves the account null.
            if (d == null || MiniJson.Str(d, "token").Length == 0) return "Răspuns neașteptat de la server.";
            a = new Account();
            a.Token = MiniJson.Str(d, "token");
            Fill(a, d);
            Save(a);
            return null;
        }

        /// <summary>null la succes. 401 = sesiunea nu mai e valida pe server, trebuie relogat.</summary>
        public static string Refresh(Account a)
        {
            if (a == null || !a.LoggedIn) return "Nu ești conectat.";
            string resp, err;
            int code = Http("GET", Server + "/api/cont", a.Token, null, out resp, out err);
            // On a 401 the token is cleared in memory and the stored file removed, so LoggedIn
            // turns false until the next login.
            if (code == 401) { a.Token = ""; try { File.Delete(FilePath); } catch (Exception) { } return "Sesiunea a expirat. Intră din nou în cont."; }
            if (code != 200) return ErrorText(code, resp, err);
            Dictionary<string, object> d = MiniJson.Parse(resp) as Dictionary<string, object>;
            if (d == null) return "Răspuns neașteptat de la server.";
            Fill(a, d);
            Save(a);
            return null;
        }

        static void Fill(Account a, Dictionary<string, object> d)
        {
            a.Email = MiniJson.Str(d, "email");
            a.Name = MiniJson.Str(d, "nume");
            a.PremiumUntil = (long)MiniJson.Num(d, "premium_pana");
            // Stamping local now restarts the GraceDays window that IsPremium checks.
            a.CheckedAt = DateTime.Now;
        }

        /// <summary>
        /// The message comes from the server's eroare field if present. Otherwise code 0 gives a
        /// connection message with the exception text, and any other code a generic message with
        /// the status.
        /// </summary>
        static string ErrorText(int code, string resp, string err)
        {
            Dictionary<string, object> d = MiniJson.Parse(resp) as Dictionary<string, object>;
            string m = MiniJson.Str(d, "eroare");
            if (m.Length > 0) return m;
            if (code == 0) return "Nu mă pot conecta la " + Server + ". Verifică internetul. (" + err + ")";
            return "Serverul a răspuns cu eroarea " + code + ".";
        }

        /// <summary>Returneaza codul HTTP (0 = nu s-a ajuns la server).</summary>
        static int Http(string method, string url, string token, string body, out string resp, out string err)
        {
            resp = ""; err = "";
            try
            {
                // This sets TLS 1.2 on the process-wide ServicePointManager before every request.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                HttpWebRequest rq = (HttpWebRequest)WebRequest.Create(url);
                rq.Method = method;
                rq.Timeout = 20000;
                rq.ReadWriteTimeout = 30000;
                // The version is cut to three parts, for example 1.4.2.
                rq.UserAgent = "WiFiStabil/" + Assembly.GetExecutingAssembly().GetName().Version.ToString(3);
                rq.Accept = "application/json";
                if (!string.IsNullOrEmpty(token)) rq.Headers["Authorization"] = "Bearer " + token;
                // A body is written only when one is given, so the GET in Refresh sends none.
                if (body != null)
                {
                    byte[] bb = Encoding.UTF8.GetBytes(body);
                    rq.ContentType = "application/json; charset=utf-8";
                    rq.ContentLength = bb.Length;
                    using (Stream s = rq.GetRequestStream()) s.Write(bb, 0, bb.Length);
                }
                using (HttpWebResponse rs = (HttpWebResponse)rq.GetResponse())
                using (StreamReader sr = new StreamReader(rs.GetResponseStream(), Encoding.UTF8))
                {
                    resp = sr.ReadToEnd();
                    return (int)rs.StatusCode;
                }
            }
            catch (WebException ex)
            {
                // HttpWebRequest throws on error statuses. When a response exists, its body and
                // status are returned so callers see the server's error or the 401. Without a
                // response the result is 0 and err holds the message.
                HttpWebResponse r = ex.Response as HttpWebResponse;
                if (r != null) { try { using (StreamReader sr = new StreamReader(r.GetResponseStream(), Encoding.UTF8)) resp = sr.ReadToEnd(); } catch (Exception) { } return (int)r.StatusCode; }
                err = ex.Message; return 0;
            }
            catch (Exception ex) { err = ex.Message; return 0; }
        }

        public static string Js(string s)
        {
            StringBuilder sb = new StringBuilder("\"");
            foreach (char c in s ?? "")
            {
                if (c == '"' || c == '\\') sb.Append('\\').Append(c);
                else if (c < 0x20) sb.AppendFormat("\\u{0:x4}", (int)c);
                else sb.Append(c);
            }
            return sb.Append('"').ToString();
        }

        public static string Server
        {
            get
            {
                // An environment variable overrides the default server; trailing slashes are
                // trimmed so the /api paths join with one slash.
                string s = Environment.GetEnvironmentVariable("WIFISTABIL_SERVER");
                return string.IsNullOrEmpty(s) ? "https://licente.example" : s.TrimEnd('/');
            }
        }

        /// <summary>
        /// DPAPI extra entropy: changing it makes existing files unreadable, and Load then returns
        /// an empty Account.
        /// </summary>
        static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Dorsavel.WiFiStabil.Cont.v1");
    }
}
