using System;
using System.Net;
using System.Net.Security;
using System.Runtime.InteropServices;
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
            // off a domain Autodiscover goes on to the directory, which can't be contacted
            Assert.IsType<COMException>(Assert.ThrowsAny<Exception>(() => proxy.AutodiscoverUrl("user@example.com")));
        }

        [Fact]
        public void ServerCertificateMustBeTrusted()
        {
            new BrareDor(null);
            Assert.False(ServicePointManager.ServerCertificateValidationCallback(null, null, null, SslPolicyErrors.RemoteCertificateChainErrors));
            new BrareDor(ExchangeVersion.Exchange2010, null);
            Assert.False(ServicePointManager.ServerCertificateValidationCallback(null, null, null, SslPolicyErrors.RemoteCertificateNameMismatch));
            Assert.True(ServicePointManager.ServerCertificateValidationCallback(null, null, null, SslPolicyErrors.None));
        }
    }
}
