using System;
using System.IO;
using System.Threading;
using MelvoRia;
using Xunit;

namespace MelvoRia.Tests
{
    public class MonitorTests : IDisposable
    {
        readonly string dir = Path.Combine(Path.GetTempPath(), "wifistabil-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            try { Directory.Delete(dir, true); } catch (Exception) { }
        }

        // Ca în MainApp.StartTest: un Monitor nou, durata aleasă și folderul testului Premium.
        // Nicio altă adresă decât 127.0.0.1 nu primește ping.
        static Monitor Run(Monitor m, string saveDir)
        {
            m.GatewayOverride = "127.0.0.1";
            // 0.05 minutes is 3 seconds, so the test ends by itself.
            m.MaxMinutes = 0.05;
            m.SaveDir = saveDir;
            m.Start();
            // Polls at most 200 × 100 ms = 20 s. A Monitor that never finishes fails the asserts
            // instead of hanging the test run.
            for (int i = 0; i < 200 && !m.Finished; i++) Thread.Sleep(100);
            return m;
        }

        [Fact]
        public void TestEndsByItselfAndWritesOneCsvRowPerSample()
        {
            Monitor m = Run(new Monitor { Targets = new[] { "127.0.0.1" } }, dir);

            Assert.True(m.Finished);
            Assert.False(m.Running);
            Assert.Equal("durata", m.StopReason);
            Monitor.Snapshot s = m.Snap(true);
            Assert.True(s.Total >= 2);
            string[] lines = File.ReadAllLines(Path.Combine(dir, "masuratori.csv"));
            Assert.Equal("Data;Ora;Stare;SSID;BSSID;Semnal %;RSSI dBm;Canal;Rx Mbps;Tx Mbps;Router;Ping router ms;Ping internet ms", lines[0]);
            // One header line plus exactly one row per sample held in the snapshot.
            Assert.Equal(s.Total + 1, lines.Length);
            // Column 10 is Router, which must show the overridden gateway.
            Assert.Equal("127.0.0.1", lines[1].Split(';')[10]);
        }

        [Fact]
        public void InternetDownWhileRouterAnswersIsOneIncidentWrittenAtStop()
        {
            int started = 0;
            Monitor m = new Monitor { Targets = new[] { "" } };
            m.IncidentStarted += delegate { Interlocked.Increment(ref started); };
            Run(m, dir);

            Monitor.Snapshot s = m.Snap(true);
            Assert.Single(s.Incidents);
            Assert.Equal(1, s.Incidents[0].Type);
            // The incident is still open when the duration ends. Stop must close it and write it,
            // so it is no longer Ongoing.
            Assert.False(s.Incidents[0].Ongoing);
            Assert.Equal(1, started);
            Assert.Equal(0, s.Ok);
            string[] lines = File.ReadAllLines(Path.Combine(dir, "intreruperi.csv"));
            // A header line plus the single incident row.
            Assert.Equal(2, lines.Length);
            Assert.EndsWith(";Internet căzut", lines[1]);
        }

        [Fact]
        public void DemoHoldsSixHoursOfSamplesFiveIncidentsAndOneApChange()
        {
            Monitor m = new Monitor();
            m.LoadDemo(6);

            Monitor.Snapshot s = m.Snap(true);
            Assert.True(m.Finished);
            Assert.Equal(2, m.IntervalSec);
            // 6 hours at one sample every 2 s is 6 × 3600 / 2 = 10800 samples.
            Assert.Equal(6 * 3600 / 2, s.Total);
            Assert.Equal(5, s.Incidents.Count);
            Assert.Single(s.Events);
            Assert.Equal(1, s.Roam);
            Assert.Equal("Dorsavel_5G", s.Ssids);
        }
    }
}
