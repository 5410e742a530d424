/*
 * Tests SGLoginHelper and the connect step of SGUploadManager against an SGServer stub on a free
 * loopback port. xUnit builds the test class once for each test, so each test gets its own server,
 * and Dispose stops that server and deletes its data folder. The assembly attribute turns off
 * parallel runs for every test class in this assembly, including UploadTests.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using RENNOTIA.Stubs;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RENNOTIA.UploadServiceAPI.Tests
{
    public class LoginTests : IDisposable
    {
        /// <summary>
        /// A fresh server for each test instance, so sessions from one test never reach another.
        /// </summary>
        private readonly SGServer m_Server = StubServer.Start();

        public void Dispose()
        {
            m_Server.Stop();
            // DataFolder is a new temp folder that the server's constructor names and Start
            // creates, so removing it recursively leaves nothing behind.
            Directory.Delete(m_Server.DataFolder, true);
        }

        [Fact]
        public void LoginSG_WithTheAccount_GivesCookieVersionAndUser()
        {
            var login = new SGLoginHelper();
            string cookie = login.LoginSG(StubServer.User, StubServer.Password, m_Server.BaseUrl);
            Assert.StartsWith("SGAuth=", cookie);
            Assert.Equal(SGServer.Version, login.SGVersion);
            Assert.Equal(StubServer.User, login.ConnectedUsername);
        }

        [Fact]
        public void LoginSG_WrongPasswordOrNoServer_ThrowsItsMessage()
        {
            var login = new SGLoginHelper();
            // A wrong password is expected to surface as ErrorMessages.Credentials. A URL on a
            // port with nothing listening is expected to surface as ErrorMessages.Connection.
            Assert.Equal(ErrorMessages.Credentials, Assert.Throws<Exception>(() => login.LoginSG(StubServer.User, "wrong", m_Server.BaseUrl)).Message);
            string nowhere = "http://127.0.0.1:" + StubServer.FreePort() + "/sg";
            Assert.Equal(ErrorMessages.Connection, Assert.Throws<Exception>(() => login.LoginSG(StubServer.User, StubServer.Password, nowhere)).Message);
        }

        [Fact]
        public void CheckCookie_TrueWhileLiveFalseAfterDisconnectSG()
        {
            var login = new SGLoginHelper();
            string cookie = login.LoginSG(StubServer.User, StubServer.Password, m_Server.BaseUrl);
            Assert.True(login.CheckCookie(cookie, m_Server.BaseUrl));
            login.DisconnectSG(cookie, m_Server.BaseUrl);
            Assert.False(login.CheckCookie(cookie, m_Server.BaseUrl));
        }

        [Fact]
        public void Connect_WithLiveCookieOnlyAndDisconnect()
        {
            var login = new SGLoginHelper();
            string cookie = login.LoginSG(StubServer.User, StubServer.Password, m_Server.BaseUrl);
            var manager = new SGUploadManager();
            manager.Connect(cookie, m_Server.BaseUrl);
            Assert.True(manager.IsConnected);
            manager.Disconnect();
            Assert.False(manager.IsConnected);

            login.DisconnectSG(cookie, m_Server.BaseUrl);
            // DisconnectSG removes the session on the server, so the same cookie must now be
            // refused and leave the manager disconnected.
            Assert.Throws<Exception>(() => manager.Connect(cookie, m_Server.BaseUrl));
            Assert.False(manager.IsConnected);
        }
    }

    static class StubServer
    {
        public const string User = "tester";
        public const string Password = "secret";

        /// <summary>
        /// Binding port 0 lets the system pick an unused port, which is read back and then released
        /// for the server to bind.
        /// </summary>
        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public static SGServer Start()
        {
            // Uses an idle time of 2 seconds instead of the default 5, so the stub gives up on a
            // stalled slice sooner.
            var server = new SGServer(FreePort(), User, Password, null, 2);
            server.Start();
            return server;
        }
    }
}
