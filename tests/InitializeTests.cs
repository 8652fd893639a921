using System;
using System.Net;
using System.Net.Sockets;
using PRINELOR;
using Xunit;

namespace BrareDorTests
{
    public class InitializeTests
    {
        /// <summary>
        /// A loopback port that nothing listens on.
        /// </summary>
        public static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        [Fact]
        public void InitializeWithoutSettingDomainOrLocalhostThrows()
        {
            BrareDor proxy = new BrareDor(null);
            proxy.SetLocalhostEwsUrl("http://localhost:" + FreePort() + "/ews/exchange.asmx");

            Exception e = Assert.ThrowsAny<Exception>(() => proxy.Initialize("user@example.com"));
            Assert.Contains("Unable to connect to EWS", e.Message);
        }
    }
}
