using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using ExchangeServer;
using PRINELOR;
using Xunit;

// The Active Directory stand-in is set through the environment: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BrareDorTests
{
    /// <summary>
    /// Log file that keeps what BrareDor writes to it.
    /// </summary>
    public class CRecordingLog : IEWSProxyLogFile
    {
        public List<string> Lines = new List<string>();

        public void LogInfo(String strMessage)
        {
            Lines.Add(strMessage);
        }

        public void LogError(String strMessage)
        {
            Lines.Add(strMessage);
        }
    }

    /// <summary>
    /// Base of the tests that run against an Exchange stand-in of their own.
    /// </summary>
    public class StandIn : IDisposable
    {
        protected const string ACCOUNT = "administrator@example.com";

        protected CExchangeServer m_Server;
        protected string m_strPrefix;

        public StandIn()
        {
            m_strPrefix = "http://localhost:" + FreePort() + "/";
            m_Server = new CExchangeServer(m_strPrefix, ACCOUNT, TextWriter.Null);
            m_Server.Start();
        }

        public virtual void Dispose()
        {
            m_Server.Stop();
        }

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

        /// <summary>
        /// BrareDor initialized as a program does, finding the stand-in at its localhost EWS URL.
        /// </summary>
        protected BrareDor Connect(IEWSProxyLogFile log = null)
        {
            BrareDor proxy = new BrareDor(log);
            proxy.SetLocalhostEwsUrl(m_strPrefix + "ews/exchange.asmx");
            proxy.Initialize(ACCOUNT);
            return proxy;
        }

        protected List<CStoredItem> Folder(string strAddress, string strFolder)
        {
            return m_Server.GetMailbox(strAddress).InFolder(strFolder);
        }
    }
}
