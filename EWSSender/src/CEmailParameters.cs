using System;
using System.Linq;
using System.IO;
using System.Xml;
using System.Windows.Forms;

namespace SolveLia
{
    public class CEmailParameters
    {
        //properties
        public string To { get; set; }
        public string From { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
        public string Attachment { get; set; }

        /// <summary>
        /// Gets necessary parameters
        /// </summary>
        public void GetParametersFromXML()
        {
            try
            {
                //path to the xml file
                string strXMLPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\CalneLia Exchange Sync Admin\\EWSSender.xml";

                //checks if the file exists and loads it
                if (!File.Exists(strXMLPath))
                    return;
                XmlDocument oXmlDocument = new XmlDocument();
                oXmlDocument.XmlResolver = null;
                oXmlDocument.Load(strXMLPath);

                //reads parameters
                XmlNode oRoot = oXmlDocument.DocumentElement;
                foreach (XmlNode oNode in oRoot.ChildNodes)
                {
                    if (oNode.Name == "to")
                        To = oNode.InnerText.Replace(" ", "");
                    if (oNode.Name == "from")
                        From = oNode.InnerText;
                    if (oNode.Name == "subject")
                        Subject = oNode.InnerText;
                    if (oNode.Name == "body")
                        Body = oNode.InnerText;
                    if (oNode.Name == "attachment")
                        Attachment = oNode.InnerText;
                }
            }
            catch (Exception e)
            {
                MessageBox.Show("Error while reading paramters. " + e.Message);
                throw e;
            }
        }

    }
}
