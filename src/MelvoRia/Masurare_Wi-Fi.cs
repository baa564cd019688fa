/*
 * Measures network stability on a background thread and keeps a history of the results, with a
 * small JSON reader alongside. Each tick the Monitor picks a network adapter, pings internet
 * targets and the gateway, and classifies the result into state 0 (connected) up to 3 (Wi-Fi
 * down). It also groups consecutive non-zero samples into incidents and logs access-point, network
 * and gateway changes. Callers set the configuration fields first, then call Start, or call
 * LoadDemo instead. Stop only raises a flag, and Finished reports that the loop has actually
 * ended. The lists are guarded by one lock, and the UI reads consistent copies of them through
 * Snap.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Principal;
using System.Threading;
using System.Diagnostics;
using System.Text;
using System.IO;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace MelvoRia
{
    /// <summary>
    /// Recursive-descent JSON reader sharing one index passed by ref: objects become
    /// Dictionary&lt;string, object&gt;, arrays List&lt;object&gt;, numbers double, strings string,
    /// and true, false and null become bool or null.
    /// </summary>
    public static class MiniJson
    {
        public static object Parse(string s)
        {
            if (string.IsNullOrEmpty(s)) return null;
            int i = 0;
            // Any malformed input, such as an unterminated "{\"a\":1", ends in a FormatException
            // or an out-of-range index, and both become null here. Text after the first complete
            // value is not checked, so "1 x" yields 1.
            try { return Value(s, ref i); } catch (Exception) { return null; }
        }
        public static string Str(Dictionary<string, object> d, string k)
        {
            object v;
            // A null dictionary, a missing key or a JSON null gives "". A number is formatted with
            // the invariant culture (2.5 gives "2.5"), and a bool or nested object also gives ""
            // because the as-cast yields null.
            if (d == null || !d.TryGetValue(k, out v) || v == null) return "";
            if (v is double) return ((double)v).ToString(CultureInfo.InvariantCulture);
            return v as string ?? "";
        }
        public static bool Bool(Dictionary<string, object> d, string k)
        {
            object v;
            // True only for a real boolean true; the string "true" or a missing key gives false.
            return d != null && d.TryGetValue(k, out v) && v is bool && (bool)v;
        }
        public static double Num(Dictionary<string, object> d, string k)
        {
            object v;
            // Returns 0 both for a missing key and for a non-number, so 0 and absent cannot be
            // told apart.
            return d != null && d.TryGetValue(k, out v) && v is double ? (double)v : 0;
        }
        public static Dictionary<string, object> Obj(Dictionary<string, object> d, string k)
        {
            object v;
            // Null when the key is missing or the value is not an object, for example an array.
            return d != null && d.TryGetValue(k, out v) ? v as Dictionary<string, object> : null;
        }
        /// <summary>
        /// May leave i equal to s.Length; the caller's next s[i] then throws, which Parse turns
        /// into null.
        /// </summary>
        static void Ws(string s, ref int i) { while (i < s.Length && char.IsWhiteSpace(s[i])) i++; }
        static object Value(string s, ref int i)
        {
            Ws(s, ref i);
            char c = s[i];
            if (c == '{')
            {
                var d = new Dictionary<string, object>();
                i++; Ws(s, ref i);
                // The empty object is handled before the loop, because the loop always expects a
                // quoted key.
                if (s[i] == '}') { i++; return d; }
                while (true)
                {
                    Ws(s, ref i);
                    string k = Text(s, ref i);
                    Ws(s, ref i);
                    if (s[i] != ':') { throw new FormatException(); } else i++;
                    // The recursive call consumes the whole nested value. Assigning through the
                    // indexer means a duplicate key keeps its last value.
                    d[k] = Value(s, ref i);
                    Ws(s, ref i);
                    if (s[i] == ',') { i++; continue; }
                    if (s[i] == '}') { i++; return d; }
                    throw new FormatException();
                }
            }
            if (c == '[')
            {
                var l = new List<object>();
                i++; Ws(s, ref i);
                if (s[i] == ']') { i++; return l; }
                while (true)
                {
                    l.Add(Value(s, ref i)); Ws(s, ref i);
                    if (s[i] == ',') { i++; continue; }
                    if (s[i] == ']') { i++; return l; }
                    throw new FormatException();
                }
            }
            if (c == '"') return Text(s, ref i);
            // The length guard keeps a short tail such as "tru" from matching; it then falls to
            // the number scan, which finds no digits and throws.
            if (s.Length - i >= 4 && string.CompareOrdinal(s, i, "true", 0, 4) == 0) { i += 4; return true; }
            if (s.Length - i >= 5 && string.CompareOrdinal(s, i, "false", 0, 5) == 0) { i += 5; return false; }
            if (s.Length - i >= 4 && string.CompareOrdinal(s, i, "null", 0, 4) == 0) { i += 4; return null; }
            // The scan accepts any run of these characters, so "1.2.3" passes here and
            // double.Parse rejects it. The invariant culture keeps "1.5" valid even where the
            // decimal separator is a comma.
            int st = i;
            while (i < s.Length && "+-0123456789.eE".IndexOf(s[i]) >= 0) i++;
            if (i == st) throw new FormatException();
            return double.Parse(s.Substring(st, i - st), NumberStyles.Float, CultureInfo.InvariantCulture);
        }
        static string Text(string s, ref int i)
        {
            // Expects i on the opening quote and leaves i just past the closing one.
            if (s[i] != '"') throw new FormatException();
            i++;
            var sb = new StringBuilder();
            while (s[i] != '"')
            {
                char c = s[i++];
                if (c == '\\')
                {
                    c = s[i++];
                    switch (c)
                    {
                        case 'n': sb.Append('\n'); break;
                        case 'r': sb.Append('\r'); break;
                        case 't': sb.Append('\t'); break;
                        case 'b': sb.Append('\b'); break;
                        case 'f': sb.Append('\f'); break;
                        case 'u': sb.Append((char)int.Parse(s.Substring(i, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture)); i += 4; break;
                        default: sb.Append(c); break;
                    }
                }
                else sb.Append(c);
            }
            i++;
            return sb.ToString();
        }
    }

    /// <summary>
    /// One measurement. T is seconds since Started, rounded to 0.1. Signal, GwMs and NetMs use -1
    /// for "no value", and Measure stores Rssi 0 when Wi-Fi is not connected.
    /// </summary>
    public class Sample
    {
        public double T;
        public int State;
        public int Rssi;
        public int Signal = -1;
        public int GwMs = -1;
        public int NetMs = -1;
    }

    /// <summary>
    /// A run of consecutive non-zero samples. Type holds the worst state code seen during the run.
    /// </summary>
    public class Incident
    {
        public DateTime Start;
        public DateTime End;
        public int Type;
        public bool Ongoing;
        /// <summary>
        /// Floored at one second, so a single-sample incident, whose Start equals End, still counts
        /// as 1 s.
        /// </summary>
        public double Seconds { get { return Math.Max(1, (End - Start).TotalSeconds); } }
        public string TypeName { get { return Monitor.StateName(Type); } }
        public string StartText { get { return Start.ToString("HH:mm:ss"); } }
        /// <summary>
        /// "acum" is shown instead of an end time while the incident is still open.
        /// </summary>
        public string EndText { get { return Ongoing ? "acum" : End.ToString("HH:mm:ss"); } }
        public string DurText { get { return Monitor.Dur(Seconds); } }
        public string Color { get { return Monitor.StateColor(Type); } }
    }

    /// <summary>
    /// Timestamped text for network changes and for gaps in measuring.
    /// </summary>
    public class NetEvent
    {
        public DateTime Time { get; set; }
        public string Text { get; set; }
        public string TimeText { get { return Time.ToString("HH:mm:ss"); } }
    }

    /// <summary>
    /// Adapter details as reported for the Wi-Fi link. Signal -1 means unknown.
    /// </summary>
    public class WifiInfo
    {
        public bool Found;
        public bool Connected;
        public bool AccessDenied;
        public int Rssi;
        public int Channel;
        public int RxMbps;
        public int TxMbps;
        public string Adapter = "";
        public string Ssid = "";
        public string Bssid = "";
        public string Band = "";
        public string Phy = "";
        public int Signal = -1;
    }

    public class Monitor
    {
        /* Jurnal de diagnostic pentru testare: daca variabila de mediu WIFISTABIL_TRACE
           e setata la o cale de fisier, aplicatia scrie acolo etapa fiecarei masurari. */
        static readonly string TraceFile = Environment.GetEnvironmentVariable("WIFISTABIL_TRACE");
        /// <summary>
        /// Lock and append per message, and any I/O error is ignored, so tracing can never stop a
        /// measurement.
        /// </summary>
        public static void Trace(string m)
        {
            if (string.IsNullOrEmpty(TraceFile)) return;
            try { lock (TraceFile) File.AppendAllText(TraceFile, DateTime.Now.ToString("HH:mm:ss.fff") + " [" + Thread.CurrentThread.ManagedThreadId + "] " + m + Environment.NewLine); }
            catch (Exception) { }
        }

        /// <summary>
        /// Configuration read by the measuring thread; set it before Start. IntervalSec is the time
        /// between measurement starts, TimeoutMs is the per-ping timeout, a MaxMinutes of 0 means
        /// no limit, a non-empty GatewayOverride replaces the detected gateway, and a null SaveDir
        /// disables the files.
        /// </summary>
        public int IntervalSec = 1;
        public int TimeoutMs = 1000;
        public int ThresholdSec = 3;
        public double MaxMinutes;
        public string[] Targets = new[] { "1.1.1.1", "8.8.8.8" };
        public string GatewayOverride = "";
        public string SaveDir;

        /// <summary>
        /// Published for the UI. Running and Finished are volatile so the loop thread and readers
        /// see each other's writes. Stage names the current step of Measure.
        /// </summary>
        public DateTime Started;
        public DateTime LastTime;
        public volatile bool Running;
        public volatile bool Finished;
        public string StopReason = "";
        public string LastError = "";
        public volatile string Stage = "";

        /// <summary>
        /// Latest values, assigned together under sync at the end of each measurement.
        /// </summary>
        public WifiInfo Wifi = new WifiInfo();
        public string Gateway = "";
        public string AdapterName = "";
        public string AdapterKind = "Wi-Fi";
        public int State;
        public int GwMs = -1;
        public int NetMs = -1;
        public bool WiredAlso;

        /// <summary>
        /// sync guards the lists, cur, the counters and the last* fields. SyncRoot exposes it to
        /// callers.
        /// </summary>
        readonly object sync = new object();
        readonly List<Sample> samples = new List<Sample>();
        readonly List<Incident> incidents = new List<Incident>();
        readonly List<NetEvent> events = new List<NetEvent>();
        readonly Dictionary<string, bool> ssids = new Dictionary<string, bool>();
        /// <summary>
        /// cur is the incident still open, or null when the last sample was state 0.
        /// </summary>
        Incident cur;
        int nOk, roam;
        /// <summary>
        /// Set once the gateway has answered a ping. From then on, gateway silence is classified as
        /// a router failure.
        /// </summary>
        bool gwEver;
        string lastBssid = "", lastSsid = "", lastGw = "";
        Thread thread;
        StreamWriter csv;

        /// <summary>
        /// State codes are ordered from best to worst: 0 connected, 1 internet down, 2 router not
        /// answering, 3 Wi-Fi disconnected. Incidents keep the highest code they saw.
        /// </summary>
        public static string StateName(int s) { switch (s) { case 0: return "Conectat"; case 1: return "Internet căzut"; case 2: return "Routerul nu răspunde"; case 3: return "Wi-Fi deconectat"; } return ""; }
        public static string StateColor(int s) { switch (s) { case 0: return "#22C55E"; case 1: return "#EAB308"; case 2: return "#F97316"; case 3: return "#EF4444"; } return "#64748B"; }
        /// <summary>
        /// Rounds to whole seconds and drops empty leading units: 3725.4 gives "1h 02m 05s", 65
        /// gives "1m 05s", and 9 gives "9s".
        /// </summary>
        public static string Dur(double sec) { int x = (int)Math.Round(sec); int h = x / 3600, m = x % 3600 / 60, ss = x % 60; if (h > 0) return h + "h " + m.ToString("00") + "m " + ss.ToString("00") + "s"; if (m > 0) return m + "m " + ss.ToString("00") + "s"; return ss + "s"; }
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// Opens masuratori.csv in overwrite mode with a UTF-8 BOM and AutoFlush, so each row
        /// reaches the disk at once. If the file cannot be created, csv stays null and measuring
        /// goes on without it. The background thread does not keep the process alive.
        /// </summary>
        public void Start()
        {
            Started = DateTime.Now; LastTime = Started; Running = true;
            if (SaveDir != null)
            {
                try
                {
                    Directory.CreateDirectory(SaveDir);
                    csv = new StreamWriter(Path.Combine(SaveDir, "masuratori.csv"), false, new UTF8Encoding(true));
                    csv.AutoFlush = true;
                    csv.WriteLine("Data;Ora;Stare;SSID;BSSID;Semnal %;RSSI dBm;Canal;Rx Mbps;Tx Mbps;Router;Ping router ms;Ping internet ms");
                }
                catch (Exception) { csv = null; }
            }
            thread = new Thread(Loop); thread.IsBackground = true; thread.Name = "Masurare Wi-Fi"; thread.Start();
        }

        public void Stop(string reason)
        {
            // Only the first reason is kept. The loop notices the flag within one 50 ms sleep
            // slice, or after the current Measure returns.
            if (!Running) return;
            StopReason = reason ?? "";
            Running = false;
        }

        void Loop()
        {
            DateTime prev = DateTime.MinValue;
            try
            {
                while (Running)
                {
                    var now = DateTime.Now;
                    if (prev != DateTime.MinValue)
                    {
                        var gap = now - prev;
                        // A gap larger than max(15, 5 × IntervalSec) seconds, for example 15 s at
                        // a 1 s interval or 50 s at 10 s, is treated as a pause. The open incident
                        // is closed at prev plus one interval, so the pause is not counted as an
                        // outage.
                        if (gap.TotalSeconds > Math.Max(15, IntervalSec * 5))
                        {
                            lock (sync) { CloseIncident(prev.AddSeconds(IntervalSec)); AddEvent(prev, "Măsurarea s-a oprit " + Dur((now - prev).TotalSeconds) + " (calculatorul a fost probabil în repaus); perioada nu e numărată."); }
                        }
                    }
                    // A failing measurement is recorded in LastError and the loop keeps going.
                    try { Measure(now); } catch (Exception e) { LastError = e.ToString(); }
                    prev = now;
                    if (MaxMinutes > 0 && (DateTime.Now - Started).TotalMinutes >= MaxMinutes) { StopReason = "durata"; break; }
                    // The wait counts from the start of this measurement, so a 700 ms measurement
                    // at a 1 s interval leaves about 300 ms of sleep. Polling every 50 ms keeps
                    // Stop responsive.
                    var until = now.AddSeconds(IntervalSec);
                    while (Running && DateTime.Now < until) Thread.Sleep(50);
                }
            }
            finally
            {
                // Runs however the loop ends: it closes any open incident and the CSV, then sets
                // Finished last, after the final data is in place.
                lock (sync) { if (cur != null) CloseIncident(DateTime.Now); LastTime = DateTime.Now; }
                try { if (csv != null) csv.Close(); } catch (Exception) { }
                Running = false; Finished = true;
            }
        }

        void Measure(DateTime now)
        {
            // Each step sets Stage and writes a trace line first, so a hang can be placed in a
            // specific step.
            Stage = "wlan"; Trace("wlan"); var w = Wlan.Query();
            Stage = "placa"; Trace("placa"); var nic = PickNic(w);
            // Connected means the chosen adapter is Up. The Wi-Fi override below can still force
            // it to true.
            bool connected = nic != null && nic.OperationalStatus == OperationalStatus.Up;
            string kind = nic == null ? "Wi-Fi" : (nic.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 ? "Wi-Fi" : "Cablu");
            /* Daca exista un adaptor Wi-Fi cu legatura activa in Windows, conexiunea
               este a lui - chiar daca alegerea de mai sus s-a facut dupa alt criteriu. */
            if (w.Found && w.Connected) connected = true;
            string gw = GatewayOverride.Length > 0 ? GatewayOverride : GatewayOf(nic);

            Stage = "ping"; Trace("ping");
            var set = new List<string>(Targets);
            if (gw.Length > 0) set.Add(gw);
            // When disconnected, nothing is pinged and res stays empty, so gwMs and netMs remain
            // -1.
            var res = connected ? Pings(set, TimeoutMs) : new Dictionary<string, int>();
            int gwMs = -1, netMs = -1, v;
            if (gw.Length > 0 && res.TryGetValue(gw, out v)) gwMs = v;
            // netMs is the fastest successful target: replies of 14 and 22 ms give 14.
            foreach (var tg in Targets) if (res.TryGetValue(tg, out v) && v >= 0) { if (netMs < 0 || v < netMs) netMs = v; }
            if (gwMs >= 0) gwEver = true;

            // Example: connected, no internet reply, gateway answered in 5 ms gives 1. If the
            // gateway is silent too, the result is 2 only when it has answered at some earlier
            // sample, and 1 otherwise. If no gateway is known at all, the result is 2.
            int st;
            if (!connected) st = 3;
            else if (netMs >= 0) st = 0;
            else if (gw.Length == 0) st = 2;
            else if (gwMs >= 0) st = 1;
            else st = gwEver ? 2 : 1;

            Stage = "salvare"; Trace("salvare");
            bool isNew = false;
            lock (sync)
            {
                // lastBssid keeps its value through samples with an empty BSSID. A reconnection to
                // a different AP after a drop is therefore also counted as a roam, but the very
                // first BSSID is not.
                if (w.Bssid.Length > 0 && lastBssid.Length > 0 && w.Bssid != lastBssid)
                {
                    roam++;
                    AddEvent(now, "S-a schimbat punctul de acces (AP): " + lastBssid + " → " + w.Bssid + (w.Channel > 0 ? ", canal " + w.Channel : ""));
                }
                if (w.Bssid.Length > 0) lastBssid = w.Bssid;
                if (w.Ssid.Length > 0 && lastSsid.Length > 0 && w.Ssid != lastSsid) AddEvent(now, "S-a schimbat rețeaua Wi-Fi: " + lastSsid + " → " + w.Ssid);
                if (w.Ssid.Length > 0) { lastSsid = w.Ssid; ssids[w.Ssid] = true; }
                if (gw.Length > 0 && lastGw.Length > 0 && gw != lastGw) AddEvent(now, "S-a schimbat routerul (gateway): " + lastGw + " → " + gw);
                if (gw.Length > 0) lastGw = gw;

                // Type escalates to the maximum state seen: states 1, 2, 1 in a row give one
                // incident of type 2.
                if (st != 0)
                {
                    if (cur == null) { cur = new Incident { Start = now, End = now, Type = st, Ongoing = true }; isNew = true; }
                    else if (st > cur.Type) cur.Type = st;
                    cur.End = now;
                }
                else
                {
                    if (cur != null) CloseIncident(now);
                    nOk++;
                }

                // Signal and Rssi are stored only while Wi-Fi reports a connection.
                samples.Add(new Sample { T = Math.Round((now - Started).TotalSeconds, 1), State = st, Signal = w.Connected ? w.Signal : -1, Rssi = w.Connected ? w.Rssi : 0, GwMs = gwMs, NetMs = netMs });
                Wifi = w; Gateway = gw; State = st; GwMs = gwMs; NetMs = netMs; LastTime = now;
                AdapterName = nic != null ? nic.Description : w.Adapter; AdapterKind = kind;
            }
            // Raised outside the lock and only when a new incident opens. Handler exceptions are
            // swallowed so they cannot stop measuring.
            if (isNew && IncidentStarted != null) { try { IncidentStarted(); } catch (Exception) { } }

            Stage = "csv"; Trace("csv");
            if (csv != null)
            {
                // Semicolons in the SSID become commas so the columns stay aligned. Unknown values
                // are written as empty fields.
                try { csv.WriteLine(string.Join(";", new[] {
                    now.ToString("dd.MM.yyyy"), now.ToString("HH:mm:ss"), StateName(st),
                    w.Ssid.Replace(";", ","), w.Bssid, (w.Connected && w.Signal >= 0 ? w.Signal.ToString() : ""), (w.Connected && w.Rssi != 0 ? w.Rssi.ToString() : ""),
                    (w.Channel > 0 ? w.Channel.ToString() : ""), (w.RxMbps > 0 ? w.RxMbps.ToString() : ""), (w.TxMbps > 0 ? w.TxMbps.ToString() : ""),
                    gw, gwMs >= 0 ? gwMs.ToString() : "", netMs >= 0 ? netMs.ToString() : "" })); } catch (Exception) { }
            }
            // Enumerating all adapters is repeated only on samples 1, 31, 61 and so on.
            if (samples.Count % 30 == 1) WiredAlso = HasWired(nic);
            Stage = "gata"; Trace("gata");
        }

        public event Action IncidentStarted;

        /// <summary>
        /// Callers hold sync.
        /// </summary>
        void AddEvent(DateTime t, string text) { events.Add(new NetEvent { Time = t, Text = text }); }

        /// <summary>
        /// Callers hold sync. The end is clamped so it never precedes the start.
        /// </summary>
        void CloseIncident(DateTime end)
        {
            if (cur == null) return;
            if (end < cur.Start) end = cur.Start;
            cur.End = end; cur.Ongoing = false; incidents.Add(cur);
            if (SaveDir != null)
            {
                try
                {
                    // intreruperi.csv is reopened in append mode for each incident, and the header
                    // is written only when the file does not yet exist.
                    string p = Path.Combine(SaveDir, "intreruperi.csv");
                    bool hdr = !File.Exists(p);
                    using (var sw = new StreamWriter(p, true, new UTF8Encoding(true)))
                    {
                        if (hdr) sw.WriteLine("Început;Sfârșit;Durată (s);Tip");
                        sw.WriteLine(cur.Start.ToString("dd.MM.yyyy HH:mm:ss") + ";" + end.ToString("dd.MM.yyyy HH:mm:ss") + ";" + (int)Math.Round(cur.Seconds) + ";" + StateName(cur.Type));
                    }
                }
                catch (Exception) { }
            }
            cur = null;
        }

        /// <summary>
        /// A copy taken under the lock. Availability is the percentage of state-0 samples, 100 when
        /// there are none; 3420 OK out of 3600 gives 95. Big counts incidents lasting at least thr
        /// seconds.
        /// </summary>
        public class Snapshot
        {
            public List<Sample> Samples;
            public List<Incident> Incidents;
            public List<NetEvent> Events;
            public DateTime Start, End;
            public int Total, Ok, Roam;
            public string Ssids = "";
            public double Availability { get { return Total == 0 ? 100 : 100.0 * Ok / Total; } }
            public int Big(int thr) { int c = 0; foreach (var i in Incidents) if (i.Seconds >= thr) c++; return c; }
            public double Longest { get { double l = 0; foreach (var i in Incidents) l = Math.Max(l, i.Seconds); return l; } }
            public double Offline { get { double l = 0; foreach (var i in Incidents) l += i.Seconds; return l; } }
        }

        public Snapshot Snap(bool copySamples)
        {
            lock (sync)
            {
                var sn = new Snapshot();
                // With copySamples false the live list is shared, so the caller must lock SyncRoot
                // while iterating it.
                sn.Samples = copySamples ? new List<Sample>(samples) : samples;
                sn.Incidents = new List<Incident>(incidents);
                // The open incident is added as a separate copy ending at LastTime, so cur itself
                // is not changed.
                if (cur != null) sn.Incidents.Add(new Incident { Start = cur.Start, End = LastTime, Type = cur.Type, Ongoing = true });
                sn.Events = new List<NetEvent>(events);
                sn.Start = Started; sn.End = LastTime; sn.Total = samples.Count; sn.Ok = nOk; sn.Roam = roam;
                sn.Ssids = string.Join(", ", ssids.Keys);
                return sn;
            }
        }

        public object SyncRoot { get { return sync; } }

        /// <summary>
        /// Fills the history with synthetic data instead of measuring, and marks the run Finished.
        /// The fixed seed gives the same data on each call.
        /// </summary>
        public void LoadDemo(double hours)
        {
            var rnd = new Random(4);
            Started = DateTime.Now.AddHours(-hours);
            int totalSec = (int)(hours * 3600);
            // Each row is start fraction, duration in seconds, state. With hours = 1, the row
            // {0.74, 95, 1} gives state 1 for t from 2664 up to, but not including, 2759. A later
            // matching row overrides an earlier one.
            double[,] plan = { { 0.20, 26, 3 }, { 0.45, 8, 2 }, { 0.62, 2, 3 }, { 0.74, 95, 1 }, { 0.86, 6, 3 } };
            IntervalSec = 2;
            bool roamed = false;
            for (int t = 0; t < totalSec; t += IntervalSec)
            {
                double f = (double)t / totalSec;
                int sig = (int)(72 + 10 * Math.Sin(t / 2500.0) + rnd.Next(-3, 4));
                if (f > 0.58 && f < 0.66) sig -= 28;
                int st = 0;
                for (int i = 0; i < plan.GetLength(0); i++) if (f >= plan[i, 0] && t < plan[i, 0] * totalSec + plan[i, 1]) st = (int)plan[i, 2];
                var now = Started.AddSeconds(t);
                // Rssi is derived from the signal: a signal of 72 gives -100 + 36 = -64.
                samples.Add(new Sample { T = t, State = st, Signal = st == 3 ? -1 : sig, Rssi = st == 3 ? 0 : -100 + sig / 2,
                    GwMs = st >= 2 ? -1 : 2 + rnd.Next(0, 6), NetMs = st != 0 ? -1 : 17 + rnd.Next(0, 12) + (rnd.Next(0, 40) == 0 ? rnd.Next(20, 70) : 0) });
                // Unlike Measure, demo incidents keep the type of their first sample and write no
                // files.
                if (st != 0) { if (cur == null) { cur = new Incident { Start = now, Type = st }; } cur.End = now; }
                else { if (cur != null) { cur.End = now; incidents.Add(cur); cur = null; } nOk++; }
                if (!roamed && f >= 0.58) { roamed = true; roam++; AddEvent(now, "S-a schimbat punctul de acces (AP): a4:2b:b0:11:22:33 → a4:2b:b0:11:22:34, canal 6"); }
            }
            ssids["Dorsavel_5G"] = true;
            LastTime = DateTime.Now;
            Wifi = new WifiInfo { Found = true, Connected = true, Ssid = "Dorsavel_5G", Bssid = "a4:2b:b0:11:22:34", Signal = 74, Rssi = -61, Channel = 36, Band = "5 GHz", Phy = "Wi-Fi 6", RxMbps = 866, TxMbps = 866, Adapter = "Intel(R) Wi-Fi 6 AX201 160MHz" };
            Gateway = "192.168.1.1"; GwMs = 3; NetMs = 19; State = 0; AdapterName = Wifi.Adapter; Finished = true;
        }

        /* Cablul real (Ethernet USB / Gigabit) are prioritate peste fantomele de virtualizare:
           fara asta, placa de retea virtuala Hyper-V din WSL2 apare "Up" si aplicatia masoara ping-ul WSL. */
        static NetworkInterface PickNic(WifiInfo w)
        {
            // Priority order: the first Wi-Fi adapter that is Up; otherwise the first Wi-Fi
            // adapter whose description lacks "Virtual" and "Direct", even if it is down. If Wi-Fi
            // was reported found, that result is returned even when it is null. After that come
            // the first real wired adapter with a gateway, then any Up, non-loopback adapter with
            // a gateway.
            NetworkInterface[] nics;
            try { nics = NetworkInterface.GetAllNetworkInterfaces(); }
            catch (Exception) { return null; }
            NetworkInterface wifi = null, wifiReal = null, wired = null;
            foreach (var n in nics)
            {
                if (n.NetworkInterfaceType == NetworkInterfaceType.Wireless80211)
                {
                    bool real = n.Description.IndexOf("Virtual", StringComparison.OrdinalIgnoreCase) < 0 && n.Description.IndexOf("Direct", StringComparison.OrdinalIgnoreCase) < 0;
                    if (n.OperationalStatus == OperationalStatus.Up && wifi == null) wifi = n;
                    if (real && wifiReal == null) wifiReal = n;
                }
                else if (n.OperationalStatus == OperationalStatus.Up && IsRealWired(n) && GatewayOf(n).Length > 0)
                {
                    if (wired == null) wired = n;
                }
            }
            if (wifi != null) return wifi;
            if (wifiReal != null || w.Found) return wifiReal;
            if (wired != null) return wired;
            foreach (var n in nics)
                if (n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback && GatewayOf(n).Length > 0) return n;
            return null;
        }

        static bool IsRealWired(NetworkInterface n)
        {
            // Only Ethernet types qualify, and any description containing one of the listed words,
            // in any case, is rejected.
            if (n.NetworkInterfaceType != NetworkInterfaceType.Ethernet && n.NetworkInterfaceType != NetworkInterfaceType.GigabitEthernet) return false;
            string d = n.Description;
            foreach (var bad in new[] { "Virtual", "VPN", "VMware", "VirtualBox", "TAP-", "Bluetooth", "Loopback", "WAN Miniport", "Npcap" })
                if (d.IndexOf(bad, StringComparison.OrdinalIgnoreCase) >= 0) return false;
            return true;
        }

        /* Indica daca exista si o conexiune cablata, cand masurarea se face pe Wi-Fi. */
        static bool HasWired(NetworkInterface used)
        {
            // Only checked when the adapter in use is Wi-Fi; any error counts as no wired link.
            if (used == null || used.NetworkInterfaceType != NetworkInterfaceType.Wireless80211) return false;
            try
            {
                foreach (var n in NetworkInterface.GetAllNetworkInterfaces())
                    if (n.OperationalStatus == OperationalStatus.Up && IsRealWired(n) && GatewayOf(n).Length > 0) return true;
            }
            catch (Exception) { }
            return false;
        }

        public static string GatewayOf(NetworkInterface n)
        {
            if (n == null) return "";
            // Returns the first IPv4 gateway other than 0.0.0.0. IPv6 gateways and errors give "".
            try { foreach (var g in n.GetIPProperties().GatewayAddresses) if (g.Address.AddressFamily == AddressFamily.InterNetwork && g.Address.ToString() != "0.0.0.0") return g.Address.ToString(); }
            catch (Exception) { }
            return "";
        }

        /* Toate pingurile pornesc simultan si nu mai pot ajunge mai tarziu de timeout+0.8s. */
        static Dictionary<string, int> Pings(List<string> targets, int timeout)
        {
            var res = new Dictionary<string, int>();
            var uniq = new List<string>();
            // Duplicates and empty entries are dropped, so a gateway that equals a target is
            // pinged only once.
            foreach (var t in targets) if (!string.IsNullOrEmpty(t) && !uniq.Contains(t)) uniq.Add(t);
            var ms = new int[uniq.Count];
            // One thread per unique target. Each slot starts at -1 and is filled only on a
            // successful reply.
            var done = new CountdownEvent(uniq.Count);
            for (int i = 0; i < uniq.Count; i++)
            {
                ms[i] = -1; int k = i; string target = uniq[i];
                /* Signal se face mereu in finally, ca sa nu ramana niciodata in urma. */
                new Thread(delegate ()
                {
                    try { using (var p = new Ping()) { var r = p.Send(target, timeout); if (r != null && r.Status == IPStatus.Success) ms[k] = (int)r.RoundtripTime; } }
                    catch (Exception) { }
                    finally { try { done.Signal(); } catch (Exception) { } }
                }) { IsBackground = true }.Start();
            }
            // With TimeoutMs 1000 the wait lasts at most 1.8 s. An empty list skips the wait and
            // returns an empty dictionary.
            if (uniq.Count > 0) done.Wait(timeout + 800);
            // Results are copied once the wait ends. A ping that has not finished by then is
            // reported as -1.
            for (int i = 0; i < uniq.Count; i++) res[uniq[i]] = ms[i];
            return res;
        }
    }
}
