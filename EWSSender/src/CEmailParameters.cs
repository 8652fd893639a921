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
        public string m_strTo { get; set; }
        public string m_strFrom { get; set; }
        public string m_strSubject { get; set; }
        public string m_strBody { get; set; }
        public string m_strAttachment { get; set; }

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
                        m_strTo = oNode.InnerText.Replace(" ", "");
                    if (oNode.Name == "from")
                        m_strFrom = oNode.InnerText;
                    if (oNode.Name == "subject")
                        m_strSubject = oNode.InnerText;
                    if (oNode.Name == "body")
                        m_strBody = oNode.InnerText;
                    if (oNode.Name == "attachment")
                        m_strAttachment = oNode.InnerText;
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
