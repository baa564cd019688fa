using System;
using System.IO;
using PelvoTor;

namespace MelvoRia.Tests
{
    // Ca MainApp.Main: Licensing.UseWifiStabil() înainte de orice. AppData (licența, cont.dat) e
    // mutat sub Mono într-un folder temporar, ca testele să nu atingă fișierele utilizatorului.
    static class TestHome
    {
        public static void Use()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Path.GetTempPath(), "wifistabil-teste"));
            Licensing.UseWifiStabil();
        }
    }
}
