/*
 * Builds the 6-hour demo Monitor and checks the CSV and HTML that Report writes from its snapshot
 * into one temp file, which Dispose deletes. Both outputs must start with a UTF-8 BOM.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using MelvoRia;
using Xunit;

namespace MelvoRia.Tests
{
    public class ReportTests : IDisposable
    {
        readonly string file = Path.Combine(Path.GetTempPath(), "wifistabil-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            File.Delete(file);
        }

        static Monitor Demo()
        {
            Monitor m = new Monitor();
            m.LoadDemo(6);
            return m;
        }

        [Fact]
        public void CsvHasOneRowPerSampleWithEmptyCellsAndTheIncidentSection()
        {
            Monitor m = Demo();
            Monitor.Snapshot s = m.Snap(true);
            Report.SaveCsv(file, s, m.IntervalSec);

            byte[] bytes = File.ReadAllBytes(file);
            Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, bytes.Take(3).ToArray());
            string[] lines = File.ReadAllLines(file, Encoding.UTF8);
            Assert.Equal("Data;Ora;Stare;Semnal %;RSSI dBm;Ping router ms;Ping internet ms", lines[0]);
            // The report writes a state 3 sample as Wi-Fi deconectat, with its signal, RSSI and
            // ping cells left empty.
            int down = s.Samples.FindIndex(x => x.State == 3);
            Assert.EndsWith(";Wi-Fi deconectat;;;;", lines[1 + down]);
            // The clock column is the snapshot Start plus the sample's T in seconds.
            Assert.Equal(s.Start.AddSeconds(s.Samples[down].T).ToString("HH:mm:ss"), lines[1 + down].Split(';')[1]);
            // A normal first sample fills all 7 columns.
            Assert.Equal(7, lines[1].Split(';').Count(c => c.Length > 0));
            // After the samples come a blank line, the heading, the column header and then one
            // line per incident. Incident rows therefore start at index 4 + Total, and their count
            // is Length − 4 − Total.
            Assert.Equal("", lines[1 + s.Total]);
            Assert.Equal("Întreruperi", lines[2 + s.Total]);
            Assert.Equal("Început;Sfârșit;Durată (s);Tip", lines[3 + s.Total]);
            Assert.Equal(s.Incidents.Count, lines.Length - 4 - s.Total);
            // The duration cell is the first incident's Seconds, rounded to a whole number.
            Assert.EndsWith(";" + (int)Math.Round(s.Incidents[0].Seconds) + ";Wi-Fi deconectat", lines[4 + s.Total]);
        }

        [Fact]
        public void HtmlReportCarriesTheDemoDataInTheTemplate()
        {
            Monitor m = Demo();
            Monitor.Snapshot s = m.Snap(true);
            Report.SaveHtml(file, m, s, "Ion Popescu", true);

            Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, File.ReadAllBytes(file).Take(3).ToArray());
            string html = File.ReadAllText(file, Encoding.UTF8);
            Assert.StartsWith("<!DOCTYPE html>", html);
            // The data placeholder must have been replaced by the JSON object.
            Assert.DoesNotContain("/*__DATA__*/null", html);
            int at = html.IndexOf("{\"startMs\":");
            // The slice runs from {"startMs": up to and including the "]}" before ";", giving just
            // the data object for MiniJson.
            var d = (Dictionary<string, object>)MiniJson.Parse(html.Substring(at, html.IndexOf("]};", at) + 2 - at));
            Assert.Equal("Ion Popescu", MiniJson.Str(d, "lic"));
            Assert.Equal(s.Total, ((List<object>)d["samples"]).Count);
            // MiniJson gives numbers as double, so the expected first sample row is built from
            // doubles: two zeros, then the signal, router ping and internet ping.
            Assert.Equal(new List<object> { 0.0, 0.0, (double)s.Samples[0].Signal, (double)s.Samples[0].GwMs, (double)s.Samples[0].NetMs },
                ((List<object>)d["samples"])[0]);
            Assert.Equal(s.Incidents.Count, ((List<object>)d["incidents"]).Count);
            Assert.Single((List<object>)d["events"]);
        }
    }
}
