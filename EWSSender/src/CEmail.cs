using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace SolveLia
{
    public class CEmail
    {
        //members
        private CEmailParameters parameters;

        /// <summary>
        /// Creates email
        /// </summary>
        public bool CreateMail()
        {
            try
            {
                //loads parameters
                parameters = new CEmailParameters();
                parameters.GetParametersFromXML();

                //sends email
                return SendMail();
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Sends email
        /// </summary>
        public bool SendMail()
        {
            try
            {
                PRINELOR.BrareDor proxy = new PRINELOR.BrareDor(PRINELOR.ExchangeVersion.Exchange2007_SP1, null);
                proxy.Initialize(parameters.From);
                return proxy.SentMessage(parameters.To, parameters.From, parameters.Subject, parameters.Body, new List<string>() { parameters.Attachment });
            }
            catch (Exception e)
            {
                MessageBox.Show("Error while sending a log files via EWS. " + e.Message);
                return false;
            }
        }

    }
}
