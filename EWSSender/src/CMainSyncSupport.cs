using System;
using System.Text;
using System.IO;

namespace SolveLia
{
    static class CMainSyncSupport
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            //generate path to the log file
            string strPathToLogFile = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\CalneLia Exchange Sync Admin\\EWSSenderLog.txt";

            //sends message via ews
            CEmail oEmail = new CEmail();
            using (FileStream fs = File.Create(strPathToLogFile))
            {
                //sends message
                if (oEmail.CreateMail())
                {
                    //encodes message to byte
                    Byte[] info = new ASCIIEncoding().GetBytes("1");

                    //adds info to log file
                    fs.Write(info, 0, info.Length);
                }
                else
                {
                    Byte[] info = new ASCIIEncoding().GetBytes("0");
                    fs.Write(info, 0, info.Length);
                }
            }
        }
    }
}
