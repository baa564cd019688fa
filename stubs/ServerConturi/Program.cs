// Stand-in pentru serverul de conturi Wi-Fi Stabil (autentificare și plată), ca programul să
// poată fi încercat și testat fără serverul real. Face doar cele trei apeluri din Cont.cs:
// POST /api/login, GET /api/cont și POST /api/iesire. Conturile vin din conturi.txt. Nu acordă
// niciodată Premium: premium_pana e mereu 0 (neplătit).
// Pornire: mono ServerConturi.exe PORT [conturi.txt]; ascultă doar pe 127.0.0.1.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace ServerConturi
{
    public class Server
    {
        readonly HttpListener listener = new HttpListener();
        // e-mail -> { parolă, nume }
        readonly Dictionary<string, string[]> accounts = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
        // token -> e-mail, cât timp sesiunea nu a ieșit din cont
        readonly Dictionary<string, string> sessions = new Dictionary<string, string>();
        readonly JavaScriptSerializer json = new JavaScriptSerializer();

        public Server(int port, string accountsFile)
        {
            foreach (string line in File.ReadAllLines(accountsFile))
            {
                string[] p = line.Split(';');
                if (line.StartsWith("#") || p.Length < 3) continue;
                accounts[p[0].Trim()] = new[] { p[1], p[2].Trim() };
            }
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        public void Start()
        {
            listener.Start();
            new Thread(delegate() {
                while (listener.IsListening)
                {
                    HttpListenerContext c;
                    try { c = listener.GetContext(); }
                    catch (Exception) { return; }
                    try { Answer(c); }
                    catch (Exception) { }
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Close();
        }

        void Answer(HttpListenerContext c)
        {
            string path = c.Request.Url.AbsolutePath, method = c.Request.HttpMethod;
            string auth = c.Request.Headers["Authorization"] ?? "";
            string token = auth.StartsWith("Bearer ") ? auth.Substring(7) : "";
            string email;
            lock (sessions) if (!sessions.TryGetValue(token, out email)) email = null;

            if (method == "POST" && path == "/api/login")
            {
                Dictionary<string, object> body;
                using (var r = new StreamReader(c.Request.InputStream, Encoding.UTF8))
                    body = json.Deserialize<Dictionary<string, object>>(r.ReadToEnd());
                string em = body.ContainsKey("email") ? body["email"] as string ?? "" : "";
                string pw = body.ContainsKey("parola") ? body["parola"] as string ?? "" : "";
                string[] acc;
                if (!accounts.TryGetValue(em, out acc) || acc[0] != pw)
                {
                    Send(c, 401, new Dictionary<string, object> { { "eroare", "E-mailul sau parola nu sunt corecte." } });
                    return;
                }
                var bytes = new byte[24];
                using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
                token = Convert.ToBase64String(bytes).Replace('+', '-').Replace('/', '_');
                lock (sessions) sessions[token] = em;
                var d = Info(em);
                d["token"] = token;
                Send(c, 200, d);
            }
            else if (path == "/api/cont" || path == "/api/iesire")
            {
                if (email == null) { Send(c, 401, new Dictionary<string, object> { { "eroare", "Sesiunea nu mai este validă." } }); return; }
                if (path == "/api/cont") { Send(c, 200, Info(email)); return; }
                lock (sessions) sessions.Remove(token);
                Send(c, 200, new Dictionary<string, object>());
            }
            else Send(c, 404, new Dictionary<string, object> { { "eroare", "Adresă necunoscută: " + path } });
        }

        Dictionary<string, object> Info(string email)
        {
            return new Dictionary<string, object> { { "email", email }, { "nume", accounts[email][1] }, { "premium_pana", 0 } };
        }

        void Send(HttpListenerContext c, int code, Dictionary<string, object> d)
        {
            byte[] b = Encoding.UTF8.GetBytes(json.Serialize(d));
            c.Response.StatusCode = code;
            c.Response.ContentType = "application/json; charset=utf-8";
            c.Response.ContentLength64 = b.Length;
            c.Response.OutputStream.Write(b, 0, b.Length);
            c.Response.Close();
        }

        static void Main(string[] args)
        {
            string file = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "conturi.txt");
            new Server(int.Parse(args[0]), file).Start();
            Console.WriteLine("ServerConturi ascultă pe http://127.0.0.1:" + args[0] + " (WIFISTABIL_SERVER)");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
