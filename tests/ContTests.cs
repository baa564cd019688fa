using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using MelvoRia;
using Xunit;

namespace MelvoRia.Tests
{
    public class ContTests : IDisposable
    {
        readonly ServerConturi.Server server;
        readonly string url;

        public ContTests()
        {
            TestHome.Use();
            // Binding port 0 lets the OS pick an unused port. FreePort releases it at once so the
            // server can bind the same number.
            int port = FreePort();
            url = "http://127.0.0.1:" + port;
            string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "conturi.txt");
            server = new ServerConturi.Server(port, file);
            server.Start();
            // This is set after Start, so the first Cont call already finds a listening server.
            // Test NoServer expects this exact URL in its error text.
            Environment.SetEnvironmentVariable("WIFISTABIL_SERVER", url);
        }

        public void Dispose()
        {
            server.Stop();
            Cont.Logout(null);
        }

        static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        [Fact]
        public void LoginGivesAnUnpaidAccountThatTheNextStartLoadsAgain()
        {
            Account a;
            Assert.Null(Cont.Login("test@exemplu.ro", "parola123", out a));

            Assert.True(a.LoggedIn);
            Assert.Equal("test@exemplu.ro", a.Email);
            Assert.Equal("Ion Popescu", a.DisplayName);
            Assert.False(a.IsPremium);
            Account loaded = Cont.Load();
            Assert.Equal(a.Token, loaded.Token);
            Assert.Equal("Ion Popescu", loaded.Name);
            Assert.False(loaded.OfflineTooLong);
        }

        [Fact]
        public void WrongPasswordGivesTheServersTextAndNoAccount()
        {
            Account a;
            Assert.Equal("E-mailul sau parola nu sunt corecte.", Cont.Login("test@exemplu.ro", "alta", out a));
            Assert.Null(a);
        }

        [Fact]
        public void RefreshRenewsTheCheckUntilLogoutEndsTheSession()
        {
            Account a;
            Cont.Login("test@exemplu.ro", "parola123", out a);
            // Backdating the check by 30 days lets the next assert show that Refresh reset
            // CheckedAt to now, not merely kept it.
            a.CheckedAt = DateTime.Now.AddDays(-30);
            Assert.Null(Cont.Refresh(a));
            Assert.True((DateTime.Now - a.CheckedAt).TotalMinutes < 1);

            string token = a.Token;
            Cont.Logout(a);
            Assert.False(Cont.Load().LoggedIn);
            // The server removed this token from its sessions at logout. /api/cont therefore
            // answers 401, which Refresh must turn into the expiry text and a logged-out account.
            Account old = new Account { Token = token };
            Assert.Equal("Sesiunea a expirat. Intră din nou în cont.", Cont.Refresh(old));
            Assert.False(old.LoggedIn);
        }

        [Fact]
        public void NoServerGivesTheCannotConnectText()
        {
            // With the listener closed, the connection is refused. Login must report that and give
            // a null account.
            server.Stop();
            Account a;
            Assert.StartsWith("Nu mă pot conecta la " + url + ".", Cont.Login("test@exemplu.ro", "parola123", out a));
            Assert.Null(a);
        }

        [Fact]
        public void PremiumNeedsLoginPaymentIntoTheFutureAndARecentCheck()
        {
            long future = DateTimeOffset.UtcNow.AddDays(10).ToUnixTimeSeconds();
            Assert.True(new Account { Token = "t", PremiumUntil = future, CheckedAt = DateTime.Now }.IsPremium);
            Assert.False(new Account { PremiumUntil = future, CheckedAt = DateTime.Now }.IsPremium);
            Assert.False(new Account { Token = "t", PremiumUntil = 0, CheckedAt = DateTime.Now }.IsPremium);
            // future minus 20 days means payment ran out 10 days ago.
            Assert.False(new Account { Token = "t", PremiumUntil = future - 20 * 86400, CheckedAt = DateTime.Now }.IsPremium);
            // The last successful check is one day older than GraceDays allows, so a paid,
            // logged-in account still loses Premium.
            Assert.False(new Account { Token = "t", PremiumUntil = future, CheckedAt = DateTime.Now.AddDays(-Account.GraceDays - 1) }.IsPremium);
        }
    }
}
