using System;
using PRINELOR;
using Xunit;

namespace BrareDorTests
{
    public class InitializeTests
    {
        [Fact]
        public void InitializeWithoutSettingDomainOrLocalhostThrows()
        {
            BrareDor proxy = new BrareDor(null);
            proxy.SetLocalhostEwsUrl("http://localhost:" + StandIn.FreePort() + "/ews/exchange.asmx");

            Exception e = Assert.ThrowsAny<Exception>(() => proxy.Initialize("user@example.com"));
            Assert.Contains("Unable to connect to EWS", e.Message);
        }
    }
}
