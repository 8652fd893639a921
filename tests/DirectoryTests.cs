using System;
using System.IO;
using PRINELOR;
using Xunit;

namespace BrareDorTests
{
    /// <summary>
    /// Autodiscover through the Active Directory stand-in, whose service connection points lead to the Exchange stand-in.
    /// </summary>
    public class DirectoryTests : StandIn
    {
        private const string CONFIGURATION = "CN=Configuration,DC=corp,DC=example,DC=com";

        private string m_strDirectory = Path.GetTempFileName();

        public DirectoryTests()
        {
            // the SCP of another site comes first and leads nowhere: the computer's own site must win
            File.WriteAllText(m_strDirectory, "<directory site='Main' domain='corp.example.com'>"
                + "<entry dn='RootDSE'><configurationNamingContext>" + CONFIGURATION + "</configurationNamingContext></entry>"
                + Scp("CN=Branch", "Site=Branch", "http://localhost:" + FreePort() + "/autodiscover/autodiscover.xml")
                + Scp("CN=Main", "Site=Main", m_strPrefix + "autodiscover/autodiscover.xml")
                + "</directory>");
            Environment.SetEnvironmentVariable("ACTIVE_DIRECTORY_XML", m_strDirectory);
        }

        public override void Dispose()
        {
            Environment.SetEnvironmentVariable("ACTIVE_DIRECTORY_XML", null);
            File.Delete(m_strDirectory);
            base.Dispose();
        }

        private static string Scp(string strCn, string strSite, string strUrl)
        {
            return "<entry dn='" + strCn + ",CN=Autodiscover,CN=Protocols,CN=EX1,CN=Servers," + CONFIGURATION + "'>"
                + "<objectClass>top</objectClass><objectClass>serviceConnectionPoint</objectClass>"
                + "<keywords>77378F46-2C66-4aa9-A6A6-3E7A48B19596</keywords><keywords>" + strSite + "</keywords>"
                + "<serviceBindingInformation>" + strUrl + "</serviceBindingInformation></entry>";
        }

        [Fact]
        public void AutodiscoverUrlLeadsToTheAnnouncedEwsAddress()
        {
            BrareDor proxy = new BrareDor(null);
            proxy.AutodiscoverUrl("alice@example.com");

            CItem item = proxy.CreateItem();

            Assert.Equal(item.ItemId, Assert.Single(Folder(ACCOUNT, "drafts")).ItemId);
        }

        [Fact]
        public void InitializeWithoutSettingTakesAutodiscover()
        {
            BrareDor proxy = new BrareDor(null);
            proxy.SetLocalhostEwsUrl("http://localhost:" + FreePort() + "/ews/exchange.asmx");
            proxy.Initialize("alice@example.com");

            CItem item = proxy.CreateItem();

            Assert.Equal(item.ItemId, Assert.Single(Folder(ACCOUNT, "drafts")).ItemId);
        }

        [Fact]
        public void AutodiscoverErrorAnswerThrows()
        {
            Exception e = Assert.ThrowsAny<Exception>(() => new BrareDor(null).AutodiscoverUrl("alice"));

            Assert.Contains("Error in getting data from Autodiscover", e.Message);
        }
    }
}
