/*
 * Builds the exported reports for a monitoring session from a Monitor and its Snapshot. One report
 * is an HTML page: an embedded template gets a hand-built JSON data object spliced into it. The
 * other is a semicolon-separated CSV of samples and incidents. Html quotes every string through Js
 * and turns times into Unix milliseconds through Ms. It also calls WlanEvents to add
 * WLAN-AutoConfig log entries for the snapshot's time span. SaveHtml and SaveCsv write their files
 * as UTF-8 with a byte-order mark.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

namespace MelvoRia
{
    public static class Report
    {
        /// <summary>
        /// Used where a value is formatted, so that separators stay fixed whatever the user's
        /// regional settings are.
        /// </summary>
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        static readonly DateTime Unix = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        /// <summary>
        /// Gives milliseconds since the Unix epoch after converting to UTC, the unit the page's
        /// JSON uses for times. ToUniversalTime treats a DateTime of unspecified kind as local.
        /// </summary>
        static long Ms(DateTime d) { return (long)(d.ToUniversalTime() - Unix).TotalMilliseconds; }

        public static string Js(string s)
        {
            if (s == null) return "\"\"";
            var b = new StringBuilder("\"");
            foreach (char c in s)
            {
                if (c == '"') b.Append("\\\"");
                else if (c == '\\') b.Append("\\\\");
                else if (c < 32 || c == '<' || c == '>' || c == '&') b.AppendFormat("\\u{0:x4}", (int)c);
                else b.Append(c);
            }
            return b.Append('"').ToString();
        }

        /// <summary>Evenimente WLAN-AutoConfig în perioada dată (conectare, deconectare etc.).</summary>
        public static List<object[]> WlanEvents(DateTime from, DateTime to)
        {
            var list = new List<object[]>();
            // The event-log types are used only inside this delegate, so where they are missing
            // (Mono) the TypeLoadException is raised when it runs, inside the try, and gives the
            // empty list, instead of when WlanEvents itself is compiled.
            try { new Action(delegate
            {
                // The upper bound is pushed one minute past 'to', and both bounds are written as
                // UTC with zero milliseconds. Events stamped within a minute after 'to' therefore
                // still match the query.
                string xq = string.Format(Inv,
                    "*[System[(EventID=8001 or EventID=8002 or EventID=8003) and TimeCreated[@SystemTime>='{0}' and @SystemTime<='{1}']]]",
                    from.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.000Z", Inv),
                    to.ToUniversalTime().AddMinutes(1).ToString("yyyy-MM-ddTHH:mm:ss.000Z", Inv));
                var q = new EventLogQuery("Microsoft-Windows-WLAN-AutoConfig/Operational", PathType.LogName, xq);
                using (var r = new EventLogReader(q))
                {
                    var e = r.ReadEvent();
                    while (e != null)
                    {
                        // Each record is disposed as soon as its row is taken. Any failure in
                        // FormatDescription just leaves the description empty.
                        using (e)
                        {
                            string desc = "";
                            try { desc = e.FormatDescription() ?? ""; } catch { }
                            // Runs of whitespace, including line breaks, collapse to single
                            // spaces. Text longer than 600 characters is cut there and gets an
                            // ellipsis.
                            desc = Regex.Replace(desc, @"\s+", " ").Trim();
                            if (desc.Length > 600) desc = desc.Substring(0, 600) + "…";
                            // Rows are [time, event ID, description]. Html reads them back by
                            // position with casts, so this order and these types must stay as they
                            // are.
                            list.Add(new object[] { e.TimeCreated ?? DateTime.Now, e.Id, desc });
                        }
                        // Reading stops once 500 rows are held. The list lives outside the
                        // delegate, so an exception part-way through still returns the rows
                        // already read.
                        e = list.Count < 500 ? r.ReadEvent() : null;
                    }
                }
            })(); }
            catch { }
            return list;
        }

        /// <summary>
        /// Loads the template from the embedded resource and replaces the literal placeholder text
        /// with a JSON object. If the placeholder is absent, the template comes back unchanged.
        /// Times go out as Unix milliseconds and every string goes through Js.
        /// </summary>
        public static string Html(Monitor m, Monitor.Snapshot s, string licName, bool final)
        {
            string tpl;
            using (var st = Assembly.GetExecutingAssembly().GetManifestResourceStream("raport.html"))
            using (var sr = new StreamReader(st, Encoding.UTF8))
                tpl = sr.ReadToEnd();

            var d = new StringBuilder("{");
            d.Append("\"startMs\":").Append(Ms(s.Start));
            d.Append(",\"endMs\":").Append(Ms(s.End));
            d.Append(",\"final\":").Append(final ? "true" : "false");
            d.Append(",\"pc\":").Append(Js(Environment.MachineName));
            d.Append(",\"ssid\":").Append(Js(s.Ssids));
            d.Append(",\"adapter\":").Append(Js(m.AdapterName));
            d.Append(",\"gw\":").Append(Js(m.Gateway));
            d.Append(",\"targets\":").Append(Js(string.Join(", ", m.Targets)));
            d.Append(",\"interval\":").Append(m.IntervalSec);
            d.Append(",\"prag\":").Append(m.ThresholdSec);
            d.Append(",\"roam\":").Append(s.Roam);
            d.Append(",\"wired\":").Append(m.WiredAlso ? "true" : "false");
            d.Append(",\"lic\":").Append(Js(licName ?? ""));

            // Each sample is a positional array [T, State, Signal, GwMs, NetMs], and the page must
            // read it in that order. T is formatted with the invariant culture so a local decimal
            // comma cannot enter the JSON.
            d.Append(",\"samples\":[");
            bool first = true;
            foreach (var x in s.Samples)
            {
                if (!first) d.Append(',');
                first = false;
                d.Append('[').Append(x.T.ToString(Inv)).Append(',').Append(x.State).Append(',')
                 .Append(x.Signal).Append(',').Append(x.GwMs).Append(',').Append(x.NetMs).Append(']');
            }
            // Incidents are written as [startMs, endMs, Type, ongoing as 1 or 0], and events as
            // [timeMs, text].
            d.Append("],\"incidents\":[");
            for (int i = 0; i < s.Incidents.Count; i++)
            {
                var inc = s.Incidents[i];
                if (i > 0) d.Append(',');
                d.Append('[').Append(Ms(inc.Start)).Append(',').Append(Ms(inc.End)).Append(',')
                 .Append(inc.Type).Append(',').Append(inc.Ongoing ? 1 : 0).Append(']');
            }
            d.Append("],\"events\":[");
            for (int i = 0; i < s.Events.Count; i++)
            {
                if (i > 0) d.Append(',');
                d.Append('[').Append(Ms(s.Events[i].Time)).Append(',').Append(Js(s.Events[i].Text)).Append(']');
            }
            d.Append("],\"wlan\":[");
            // Gets the log entries for the snapshot's span. When the event log can't be read the
            // list is empty, which gives an empty wlan array.
            var wl = WlanEvents(s.Start, s.End);
            for (int i = 0; i < wl.Count; i++)
            {
                if (i > 0) d.Append(',');
                d.Append('[').Append(Ms((DateTime)wl[i][0])).Append(',').Append((int)wl[i][1]).Append(',')
                 .Append(Js((string)wl[i][2])).Append(']');
            }
            d.Append("]}");

            return tpl.Replace("/*__DATA__*/null", d.ToString());
        }

        public static void SaveHtml(string path, Monitor m, Monitor.Snapshot s, string licName, bool final)
        {
            File.WriteAllText(path, Html(m, s, licName, final), new UTF8Encoding(true));
        }

        /// <summary>
        /// Writes one row per sample, with its absolute time computed as Start plus T seconds, then
        /// a blank line and an incident table.
        /// </summary>
        public static void SaveCsv(string path, Monitor.Snapshot s, int interval)
        {
            using (var w = new StreamWriter(path, false, new UTF8Encoding(true)))
            {
                w.WriteLine("Data;Ora;Stare;Semnal %;RSSI dBm;Ping router ms;Ping internet ms");
                foreach (var x in s.Samples)
                {
                    var t = s.Start.AddSeconds(x.T);
                    // Negative Signal, GwMs or NetMs and a zero Rssi are written as empty cells,
                    // so a missing measurement never shows as a number. For example, a sample with
                    // GwMs -1 leaves the router column blank.
                    w.WriteLine(t.ToString("dd.MM.yyyy") + ";" + t.ToString("HH:mm:ss") + ";" + Monitor.StateName(x.State) + ";"
                        + (x.Signal >= 0 ? x.Signal.ToString() : "") + ";" + (x.Rssi != 0 ? x.Rssi.ToString() : "") + ";"
                        + (x.GwMs >= 0 ? x.GwMs.ToString() : "") + ";" + (x.NetMs >= 0 ? x.NetMs.ToString() : ""));
                }
                w.WriteLine();
                w.WriteLine("Întreruperi");
                w.WriteLine("Început;Sfârșit;Durată (s);Tip");
                foreach (var inc in s.Incidents)
                    w.WriteLine(inc.Start.ToString("dd.MM.yyyy HH:mm:ss") + ";" + inc.End.ToString("dd.MM.yyyy HH:mm:ss") + ";"
                        + (int)Math.Round(inc.Seconds) + ";" + inc.TypeName);
            }
        }
    }
}
