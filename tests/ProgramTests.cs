using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using ExchangeServer;
using Xunit;

namespace BrareDorTests
{
    /// <summary>
    /// EWSSender as its own process under Mono, as Sync Admin starts it, with no display.
    /// </summary>
    public class ProgramTests : StandIn
    {
        private string m_strRoot = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        public override void Dispose()
        {
            Directory.Delete(m_strRoot, true);
            base.Dispose();
        }

        /// <summary>
        /// Runs the program with its own settings and parameters file; returns what it logged.
        /// </summary>
        private string RunProgram(string strEwsUrl, string strParameters)
        {
            string strProgram = Path.Combine(m_strRoot, "program");
            string strAppData = Path.Combine(m_strRoot, "appdata");
            Directory.CreateDirectory(strProgram);
            Directory.CreateDirectory(Path.Combine(strAppData, "CalneLia Exchange Sync Admin"));
            foreach (string strFile in new[] { "EWSSender.exe", "BrareDor.dll", "System.DirectoryServices.dll" })
            {
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, strFile), Path.Combine(strProgram, strFile));
            }
            File.WriteAllText(Path.Combine(strProgram, "EWSSender.exe.config"),
                "<configuration><appSettings><add key=\"EWSUrl\" value=\"" + strEwsUrl + "\" /></appSettings></configuration>");

            // under Mono the rest of the path is a file name, which XmlDocument.Load reads as a URI
            File.WriteAllText(strAppData + "\\CalneLia Exchange Sync Admin\\EWSSender.xml", strParameters);
            File.WriteAllText(Path.Combine(strAppData, "CalneLia Exchange Sync Admin", "EWSSender.xml"), strParameters);

            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(strProgram, "EWSSender.exe") + "\"");
            start.UseShellExecute = false;
            start.EnvironmentVariables["XDG_CONFIG_HOME"] = strAppData;
            start.EnvironmentVariables.Remove("DISPLAY");
            start.EnvironmentVariables.Remove("ACTIVE_DIRECTORY_XML");
            using (Process program = Process.Start(start))
            {
                Assert.True(program.WaitForExit(60000));
            }
            return File.ReadAllText(strAppData + "\\CalneLia Exchange Sync Admin\\EWSSenderLog.txt");
        }

        [Fact]
        public void ProgramSendsTheMailWithItsAttachment()
        {
            Directory.CreateDirectory(m_strRoot);
            string strAttachment = Path.Combine(m_strRoot, "sync & backup.log");
            File.WriteAllText(strAttachment, "synchronized");

            string strLog = RunProgram(m_strPrefix + "ews/exchange.asmx",
                "<EWSSender><to>bob@example.com</to><from>alice@example.com</from><subject>Fish &amp; chips</subject>"
                + "<body>&lt;p&gt;All &amp;amp; done&lt;/p&gt;</body><attachment>" + strAttachment.Replace("&", "&amp;") + "</attachment></EWSSender>");

            Assert.Equal("1", strLog);
            CStoredItem received = Assert.Single(Folder("bob@example.com", "inbox"));
            Assert.Equal("Fish & chips", received.Subject);
            Assert.Equal("<p>All &amp; done</p>", received.Body);
            Assert.Equal("alice@example.com", received.From);
            Assert.Equal("sync & backup.log", Assert.Single(received.Attachments).Key);
            Assert.Equal("synchronized", Encoding.UTF8.GetString(Assert.Single(received.Attachments).Value));
        }

        [Fact]
        public void ProgramWithoutServerOrDomainLogsZero()
        {
            string strLog = RunProgram("http://localhost:" + FreePort() + "/ews/exchange.asmx",
                "<EWSSender><to>bob@example.com</to><from>alice@example.com</from><subject>Sync log</subject>"
                + "<body>Body</body><attachment>/nonexistent</attachment></EWSSender>");

            Assert.Equal("0", strLog);
        }
    }
}
