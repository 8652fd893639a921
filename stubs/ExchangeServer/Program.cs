// Stand-in for Microsoft Exchange Server, which can't be had here: serves its EWS and
// Autodiscover endpoints for BrareDor on this machine, with the mail kept in memory.
using System;
using System.Configuration;
using System.Threading;

namespace ExchangeServer
{
    static class Program
    {
        /// <summary>
        /// Serves on the prefix given (default http://localhost:8080/) until the process is stopped.
        /// </summary>
        static void Main(string[] args)
        {
            string strPrefix = args.Length > 0 ? args[0] : "http://localhost:8080/";

            CExchangeServer oServer = new CExchangeServer(strPrefix, ConfigurationManager.AppSettings["Account"], Console.Out);
            oServer.Start();
            Console.WriteLine("Exchange stand-in listening on " + strPrefix);

            Thread.Sleep(Timeout.Infinite);
        }
    }
}
