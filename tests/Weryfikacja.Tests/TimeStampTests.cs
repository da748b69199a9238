/*
 * TimeStampServer is a class fixture that starts the tsa helper program once for TimeStampTests,
 * listening on a free loopback port. It gives the helper the tsa certificate and key from Pki, and
 * kills the helper when the class is done. The tests pass its Url to Pki.Session, then count the
 * time stamps on the first signature of each message.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using PemHeartCSharp;
using Xunit;

namespace Weryfikacja.Tests
{
    /// <summary>stubs/tsa on a free loopback port, with the helper's time-stamping certificate.</summary>
    public class TimeStampServer : IDisposable
    {
        public readonly string Url;
        private readonly Process server;

        public TimeStampServer()
        {
            int port = FreePort();
            server = Process.Start(new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tsa"),
                port + " " + Pki.File("tsa.pem") + " " + Pki.File("tsa.key")) { UseShellExecute = false });
            Url = "http://127.0.0.1:" + port + "/tsa";
            // Tries to connect up to 100 times, 50 ms apart, about five seconds, and returns at
            // the first success. If the helper never listens, the constructor still returns, and
            // the tests fail later on signing.
            for (int i = 0; i < 100; i++)
            {
                try { using (new TcpClient("127.0.0.1", port)) return; }
                catch (SocketException) { Thread.Sleep(50); }
            }
        }

        public static int FreePort()
        {
            // Port 0 lets the system pick a free port. The listener is stopped so the port is free
            // again for the caller.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            // WaitForExit makes sure the helper is gone before the test run goes on.
            server.Kill();
            server.WaitForExit();
        }
    }

    public class TimeStampTests : IClassFixture<TimeStampServer>
    {
        private static readonly byte[] Data = Encoding.UTF8.GetBytes("Dane ze znacznikiem czasu");
        private readonly TimeStampServer tsa;

        public TimeStampTests(TimeStampServer tsa)
        {
            this.tsa = tsa;
        }

        private static int TimeStamps(PemHeart pem, byte[] message)
        {
            pem.pemUnprotectMessageMem(message, out MsgInfo info);
            return info.pemGetMessageSignature(0).pemGetSignatureTimeStampCount();
        }

        [Fact]
        public void PkcsSevenSignatureCarriesItsTimeStamp()
        {
            using (PemHeart pem = Pki.Session("signer", true, tsa.Url))
            {
                // The second flag asks for a time stamp: true gives one, false gives none.
                Assert.Equal(1, TimeStamps(pem, pem.pemProtectMessageMem(false, true, false, Data)));
                Assert.Equal(0, TimeStamps(pem, pem.pemProtectMessageMem(false, false, false, Data)));
            }
        }

        [Fact]
        public void XmlSignatureCarriesItsTimeStamp()
        {
            using (PemHeart pem = Pki.Session("signer", true, tsa.Url))
                Assert.Equal(1, TimeStamps(pem, XmlTests.SignEnveloped(pem, "<a><b>1</b></a>", 1)));
        }

        [Fact]
        public void NoTimeStampWithoutAServer()
        {
            using (PemHeart none = Pki.Session("signer"))
                Assert.Equal(104, Assert.Throws<PemException>(() => none.pemProtectMessageMem(false, true, false, Data)).m_errCode);
            // A port that was just freed has nothing listening on it, so an unreachable server
            // gives the same error 104.
            using (PemHeart silent = Pki.Session("signer", true, "http://127.0.0.1:" + TimeStampServer.FreePort() + "/tsa"))
                Assert.Equal(104, Assert.Throws<PemException>(() => silent.pemProtectMessageMem(false, true, false, Data)).m_errCode);
        }
    }
}
