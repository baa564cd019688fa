using System;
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
            m.LoadDemo(1);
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
            int down = s.Samples.FindIndex(x => x.State == 3);
            Assert.EndsWith(";Wi-Fi deconectat;;;;", lines[1 + down]);
            Assert.Equal(s.Start.AddSeconds(s.Samples[down].T).ToString("HH:mm:ss"), lines[1 + down].Split(';')[1]);
            Assert.Equal(7, lines[1].Split(';').Count(c => c.Length > 0));
            Assert.Equal("", lines[1 + s.Total]);
            Assert.Equal("Întreruperi", lines[2 + s.Total]);
            Assert.Equal("Început;Sfârșit;Durată (s);Tip", lines[3 + s.Total]);
            Assert.Equal(s.Incidents.Count, lines.Length - 4 - s.Total);
            Assert.EndsWith(";" + (int)Math.Round(s.Incidents[0].Seconds) + ";Wi-Fi deconectat", lines[4 + s.Total]);
        }
    }
}
