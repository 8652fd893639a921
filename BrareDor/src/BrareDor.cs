/*
 * Talks to an Exchange Web Services endpoint by hand-building SOAP XML strings and reading the
 * replies with XPath. Initialize or AutodiscoverUrl must run first to set the shared endpoint URL.
 * Initialize tries an appSettings value, then an Autodiscover POST whose target comes from Active
 * Directory, then a localhost default, and checks each with a GetFolder probe. Public methods
 * find, read, create, update and send messages, each through a private *XMLReq builder. Every
 * builder posts through MakeRawSoapRequest, and callers map the reply's ResponseCode to a result
 * or an exception.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.DirectoryServices.ActiveDirectory;
using System.DirectoryServices;
using System.IO;
using System.Xml;
using System.Configuration;

namespace PRINELOR
{
    /// <summary>
    /// One instance keeps the endpoint URL, server version and impersonation address that every
    /// request reuses. Set ExchangeVersion and ImpersonateAs before calling the request methods
    /// they should affect, including Initialize, whose probe also carries those headers.
    /// </summary>
    public class BrareDor
    {
        /// <summary>
        /// Written as the value of the fixed integer property tag 0x0E07 by the CreateItem builder
        /// that takes MIME content and extended properties; string concatenation serializes it as
        /// the decimal text "1".
        /// </summary>
        const int MESSAGE_STATUS_FLAG = 0x00000001;

        /// <summary>
        /// Filled by AutodiscoverUrl from the parsed Autodiscover reply and replaced by a new
        /// instance on every call, so its values are discarded even when a later discovery fails;
        /// only its EwsUrl is copied into m_EwsUrl.
        /// </summary>
        private CAutodiscover m_Autodiscover;
        /// <summary>
        /// When non-empty, MakeRawSoapRequest adds an ExchangeImpersonation header naming this SMTP
        /// address to every request. Null or empty sends each request under the caller's own
        /// identity.
        /// </summary>
        private string m_ImpersonateAs = null;
        /// <summary>
        /// Endpoint read by every request builder. It stays null until Initialize or
        /// AutodiscoverUrl succeeds, so one of those must run before any find, create, update or
        /// send call.
        /// </summary>
        private string m_EwsUrl = null;
        /// <summary>
        /// May be null; every logging site checks for null before writing, so the class works
        /// without a log.
        /// </summary>
        IEWSProxyLogFile m_logFile;
        /// <summary>
        /// Last-resort endpoint that Initialize tries through GetLocalhostEwsUrl.
        /// SetLocalhostEwsUrl replaces it, and must be called before Initialize for the new value
        /// to be tried there.
        /// </summary>
        private string m_strLocalEwsUrl = "https://localhost/ews/exchange.asmx";

        public string ImpersonateAs
        {
            get { return m_ImpersonateAs; }
            set { m_ImpersonateAs = value; }
        }

        private ExchangeVersion m_ExchangeVersion = ExchangeVersion.Exchange2010;
        /// <summary>
        /// The enum member name is written verbatim into the RequestServerVersion Version attribute
        /// of each SOAP header, so the member names must match the schema's version strings; the
        /// default is Exchange2010.
        /// </summary>
        public ExchangeVersion ExchangeVersion
        {
            get { return m_ExchangeVersion; }
            set { m_ExchangeVersion = value; }
        }

        public BrareDor(IEWSProxyLogFile logFile)
            : base()
        {
            m_logFile = logFile;

            // ServicePointManager is static, so this callback applies to every HttpWebRequest in
            // the application domain, not only this instance's. It accepts a server certificate
            // only when the platform reported no SSL policy errors.
            ServicePointManager.ServerCertificateValidationCallback = (obj, certificate, chain, errors) => { return errors == SslPolicyErrors.None; };
        }

        /// <summary>
        /// Same setup as the one-argument constructor, but it also chooses the server version that
        /// every request header will carry.
        /// </summary>
        public BrareDor(ExchangeVersion ExchangeVersion, IEWSProxyLogFile logFile)
            : base()
        {
            m_logFile = logFile;
            ServicePointManager.ServerCertificateValidationCallback = (obj, certificate, chain, errors) => { return errors == SslPolicyErrors.None; };
            m_ExchangeVersion = ExchangeVersion;
        }

        /// <summary>
        /// Получаем url Exchange Web Service
        /// </summary>
        /// <param name="EmailAddress"></param>
        public void Initialize(string EmailAddress)
        {
            // Holds the most recent failure so it can be rethrown if no source yields a URL; a
            // failure from Autodiscover overwrites one from the configuration file.
            Exception ex = null;

            // попробуем достать из XML
            try
            {
                // The configured URL is probed before it is returned, so a failing probe throws
                // here and m_EwsUrl keeps its previous value. The error is recorded and
                // Autodiscover is tried next.
                m_EwsUrl = GetEwsUrlFromXML();
            }
            catch (Exception e)
            {
                ex = e;
            }

            if (!string.IsNullOrEmpty(m_EwsUrl))
            {
                return;
            }

            // попробуем с помощью Autodiscover
            try
            {
                // Passing true makes AutodiscoverUrl probe the discovered URL before storing it,
                // so an unreachable endpoint counts as a failure here as well.
                AutodiscoverUrl(EmailAddress, true);
            }
            catch (Exception e)
            {
                ex = e;
            };

            if (!string.IsNullOrEmpty(m_EwsUrl))
            {
                return;
            }

            // попробуем найти localhost
            m_EwsUrl = GetLocalhostEwsUrl();

            if (!string.IsNullOrEmpty(m_EwsUrl))
            {
                return;
            }

            if (ex != null)
            {
                throw ex;
            }
            else
            {
                throw new Exception("Unable to determine EWS URL address.");
            }
        }

        public void AutodiscoverUrl(string EmailAddress)
        {
            // Runs discovery without the probe request, so whatever EwsUrl the reply names is
            // stored even if it cannot be reached.
            AutodiscoverUrl(EmailAddress, false);
        }

        public void AutodiscoverUrl(string EmailAddress, bool WithTest)
        {
            // The target starts as the domain-based URL from GetRedirectionUrl, or null when no
            // domain is found, and is replaced by the first service connection point binding when
            // the directory search returns any.
            m_Autodiscover = new CAutodiscover();

            // https://local.domain/Autodiscover/Autodiscover.xml
            string host = GetRedirectionUrl()?.ToString();

            // https://mail.domain/Autodiscover/Autodiscover.xml
            // https://autodiscover.mail.domain/Autodiscover/Autodiscover.xml
            List<string> hostList = GetScpUrlList(GetDomainName());

            // GetScpUrlList puts same-site entries first, so index 0 is the best-placed binding.
            // If neither source yields a URL, host is null and WebRequest.Create throws before any
            // request is sent.
            if (hostList.Count > 0)
            {
                host = hostList[0];
            }

            HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(host);
            webRequest.KeepAlive = false;
            webRequest.Method = "POST";
            webRequest.ContentType = "text/xml";
            // Default network credentials are those of the Windows account the process runs under,
            // so discovery authenticates as that account without any password handling here.
            webRequest.Credentials = CredentialCache.DefaultNetworkCredentials;

            StringBuilder sbRequest = new StringBuilder();
            // The body asks for the Outlook provider response schema, whose reply carries the
            // User, Server and EwsUrl elements cut out below.
            sbRequest.AppendLine(@"<?xml version=""1.0"" encoding=""utf-8""?>");
            sbRequest.AppendLine(@"<Autodiscover xmlns=""http://schemas.microsoft.com/exchange/autodiscover/outlook/requestschema/2006"">");
            sbRequest.AppendLine("<Request>");
            sbRequest.AppendLine("<EMailAddress>" + EmailAddress + "</EMailAddress>");
            sbRequest.AppendLine("<AcceptableResponseSchema>http://schemas.microsoft.com/exchange/autodiscover/outlook/responseschema/2006a</AcceptableResponseSchema>");
            sbRequest.AppendLine("</Request>");
            sbRequest.AppendLine("</Autodiscover>");

            // отправка запроса
            byte[] bodyBytes = Encoding.UTF8.GetBytes(sbRequest.ToString());
            // ContentLength must be the byte count of the UTF-8 body, not the string length. For
            // example, each Cyrillic letter in the address adds two bytes but one character.
            webRequest.ContentLength = bodyBytes.Length;
            using (Stream requestStream = webRequest.GetRequestStream())
            {
                requestStream.Write(bodyBytes, 0, bodyBytes.Length);
                requestStream.Flush();
                requestStream.Close();
            }

            // если ошибка, то пишем в лог файл и кидаем исключение
            HttpWebResponse webResponse;
            // An HTTP error status surfaces as WebException. When the server sent a body, that
            // body becomes the message of a new Exception so callers see the server's explanation.
            // Otherwise, for example on a DNS or connection failure, the original exception is
            // rethrown.
            try
            {
                webResponse = webRequest.GetResponse() as HttpWebResponse;
            }
            catch (WebException webEx)
            {
                // The host and full request are logged before choosing how to rethrow, so failures
                // with no HTTP response are recorded too.
                if (m_logFile != null)
                {
                    m_logFile.LogInfo(string.Empty);
                    m_logFile.LogInfo(@"AutodiscoverUrl(); Exc: " + webEx.Message + webEx.StackTrace);
                    m_logFile.LogInfo("AutodiscoverUrl(); EmailAddress: " + EmailAddress);
                    m_logFile.LogInfo("AutodiscoverUrl(); WithTest: " + WithTest.ToString());
                    m_logFile.LogInfo("AutodiscoverUrl(); host: " + host);
                    m_logFile.LogInfo("AutodiscoverUrl(); Request: " + (sbRequest == null ? "null" : sbRequest.ToString()));
                }

                HttpWebResponse webExResponse = webEx.Response as HttpWebResponse;
                if (webExResponse == null)
                {
                    throw;
                }

                using (Stream responseStream = webExResponse.GetResponseStream())
                {
                    using (System.IO.StreamReader streamReader = new System.IO.StreamReader(responseStream))
                    {
                        string errorText = streamReader.ReadToEnd();

                        if (m_logFile != null)
                        {
                            m_logFile.LogInfo("AutodiscoverUrl(); Response: " + errorText);
                            m_logFile.LogInfo(string.Empty);
                        }

                        throw new Exception(errorText);
                    }
                }
            }

            // если не ошибка, то получаем информацию
            string responseXml;
            using (Stream responseStream = webResponse.GetResponseStream())
            {
                using (System.IO.StreamReader streamReader = new System.IO.StreamReader(responseStream))
                {
                    responseXml = streamReader.ReadToEnd();
                }
            }

            // Anything before the XML declaration is dropped. The reply must contain a
            // declaration, since IndexOf gives -1 otherwise and Substring rejects a negative
            // start.
            int startPos = responseXml.IndexOf(@"<?xml");

            string str = responseXml.Substring(startPos);

            // The User element appears only in a successful user-settings reply. Any other reply,
            // such as an error document, is put whole into the exception text.
            if(str.IndexOf(@"<User>") > -1)
            {
                // Each field is cut out by string search rather than an XML parser. start is the
                // opening tag's index plus its length, and length is the closing tag's index minus
                // start. With "<DisplayName>" (13 characters) at 200 and "</DisplayName>" at 230,
                // the value starts at 213 and is 17 characters long. Only the first occurrence
                // counts, so with several Protocol sections the first Server and EwsUrl are taken;
                // a missing tag makes the call throw.
                m_Autodiscover.DisplayName = str.Substring(str.IndexOf("<DisplayName>") + 13, str.IndexOf("</DisplayName>", str.IndexOf("<DisplayName>")) - str.IndexOf("<DisplayName>") - 13);
                m_Autodiscover.LegacyDN = str.Substring(str.IndexOf("<LegacyDN>") + 10, str.IndexOf("</LegacyDN>", str.IndexOf("<LegacyDN>")) - str.IndexOf("<LegacyDN>") - 10);
                m_Autodiscover.DeploymentId = str.Substring(str.IndexOf("<DeploymentId>") + 14, str.IndexOf("</DeploymentId>", str.IndexOf("<DeploymentId>")) - str.IndexOf("<DeploymentId>") - 14);
                m_Autodiscover.AccountType = str.Substring(str.IndexOf("<AccountType>") + 13, str.IndexOf("</AccountType>", str.IndexOf("<AccountType>")) - str.IndexOf("<AccountType>") - 13);
                m_Autodiscover.Server = str.Substring(str.IndexOf("<Server>") + 8, str.IndexOf("</Server>", str.IndexOf("<Server>")) - str.IndexOf("<Server>") - 8);
                m_Autodiscover.EwsUrl = str.Substring(str.IndexOf("<EwsUrl>") + 8, str.IndexOf("</EwsUrl>", str.IndexOf("<EwsUrl>")) - str.IndexOf("<EwsUrl>") - 8);

                // The probe runs before m_EwsUrl is assigned, so a failing probe throws and leaves
                // the previous endpoint in place.
                if (WithTest)
                {
                    TestEws(m_Autodiscover.EwsUrl);
                }

                m_EwsUrl = m_Autodiscover.EwsUrl;

                return;
            }
            else
            {
                throw new Exception("Error in getting data from Autodiscover." + Environment.NewLine + "Autodiscover response:" + Environment.NewLine + str);
            }
        }

        #region Get Item

        /// <summary>
        /// Finds messages in one well-known folder whose MAPI property equals the given value. The
        /// enum picks the tag and type: SearchKey uses 0x300B as Binary, so the value is given as
        /// base64 text, and MessageId uses 0x1035 as String. Each result holds the id, change key
        /// and any requested extended properties found.
        /// </summary>
        public List<CMessage> GetItemsByPropertyValue(WellKnownFolders FolderName, List<CExtendedProperty> PropertiesToShow, string SearchPropertyValue, EnumMessageSearchProperty EnumSearchProperty)
        {
            XmlDocument xmlResponse = null;
            switch (EnumSearchProperty)
            {
                case EnumMessageSearchProperty.SearchKey:
                    // The folder enum name is lower-cased into a distinguished folder id; for
                    // example, SentItems becomes sentitems.
                    xmlResponse = GetItemsByPropertyValueXMLReq(FolderName.ToString().ToLower(), PropertiesToShow, SearchPropertyValue, "0x300B", "Binary");
                    break;
                case EnumMessageSearchProperty.MessageId:
                    xmlResponse = GetItemsByPropertyValueXMLReq(FolderName.ToString().ToLower(), PropertiesToShow, SearchPropertyValue, "0x1035", "String");
                    break;
            }
            
            // The s, m and t prefixes are bound to the SOAP envelope, messages and types namespace
            // URIs. XPath matches by URI, so the queries work whatever prefixes the server used in
            // its reply.
            XmlNamespaceManager xmlnsManager = new XmlNamespaceManager(xmlResponse.NameTable);
            xmlnsManager.AddNamespace("s", "http://schemas.xmlsoap.org/soap/envelope/");
            xmlnsManager.AddNamespace("m", "http://schemas.microsoft.com/exchange/services/2006/messages");
            xmlnsManager.AddNamespace("t", "http://schemas.microsoft.com/exchange/services/2006/types");

            string ResponseClass =
                xmlResponse.SelectSingleNode("//s:Body/m:FindItemResponse/m:ResponseMessages/m:FindItemResponseMessage",
                xmlnsManager).Attributes["ResponseClass"].InnerText;

            string ResponseCode =
                xmlResponse.SelectSingleNode("//s:Body/m:FindItemResponse/m:ResponseMessages/m:FindItemResponseMessage/m:ResponseCode",
                xmlnsManager).InnerText;

            int iTotalItemsInView = 0;
            CItem item = null;
            List<CMessage> messages = new List<CMessage>();

            // Any response code other than NoError, in any letter case, yields an empty list
            // rather than an exception.
            if (ResponseCode.ToLower() == "noerror")
            {
                item = new CItem();

                // TotalItemsInView counts all matches on the server, but the request's page view
                // returns at most 10. The count only gates the loop, which reads the Message nodes
                // actually present, and an unparsable count leaves 0 and an empty list.
                Int32.TryParse(
                    xmlResponse.SelectSingleNode("//s:Body/m:FindItemResponse/m:ResponseMessages/m:FindItemResponseMessage/m:RootFolder",
                    xmlnsManager).Attributes["TotalItemsInView"].InnerText,
                    out iTotalItemsInView);

                if (iTotalItemsInView > 0)
                {
                    CMessage message = null;

                    XmlNodeList messageNodes = xmlResponse.SelectNodes("//s:Body/m:FindItemResponse/m:ResponseMessages/m:FindItemResponseMessage/m:RootFolder/t:Items/t:Message", xmlnsManager);
                    foreach (XmlNode msgNode in messageNodes)
                    {
                        message = new CMessage();

                        item = new CItem();
                        // Id and change key are stored together because the Bcc, update and send
                        // requests send the pair back to identify this version of the item.
                        item.ItemId = msgNode.SelectSingleNode("./t:ItemId", xmlnsManager).Attributes["Id"].InnerText;
                        item.ChangeKey = msgNode.SelectSingleNode("./t:ItemId", xmlnsManager).Attributes["ChangeKey"].InnerText;
                        message.Item = item;

                        XmlNodeList extProps = msgNode.SelectNodes("./t:ExtendedProperty", xmlnsManager);
                        foreach (XmlNode extProp in extProps)
                        {
                            CExtendedProperty ext = new CExtendedProperty();

                            // The reply echoes the PropertySetId, PropertyName and PropertyType
                            // sent in AdditionalProperties, so these match the caller's
                            // PropertiesToShow entries. Values stay as text, and a Binary property
                            // arrives as base64.
                            ext.PropertySetId = new Guid(extProp.SelectSingleNode("./t:ExtendedFieldURI", xmlnsManager).Attributes["PropertySetId"].InnerText);
                            ext.PropertyName = extProp.SelectSingleNode("./t:ExtendedFieldURI", xmlnsManager).Attributes["PropertyName"].InnerText;
                            ext.PropertyType = extProp.SelectSingleNode("./t:ExtendedFieldURI", xmlnsManager).Attributes["PropertyType"].InnerText;
                            ext.PropertyValue = extProp.SelectSingleNode("./t:Value", xmlnsManager).InnerText;

                            message.ExtendedProperties.Add(ext);
                        }

                        messages.Add(message);
                    }
                }
            }

            return messages;
        }

        /// <summary>
        /// Reads only the Bcc recipients of one item, identified by id and change key, and returns
        /// one name and address pair per mailbox. A reply that is not NoError gives an empty
        /// CAddressesData.
        /// </summary>
        public CAddressesData GetItemData(CItem item)
        {
            XmlDocument xmlResponse = GetItemDataXMLReq(item);
            CAddressesData AddressesData = new CAddressesData();

            XmlNamespaceManager xmlnsManager = new XmlNamespaceManager(xmlResponse.NameTable);
            xmlnsManager.AddNamespace("s", "http://schemas.xmlsoap.org/soap/envelope/");
            xmlnsManager.AddNamespace("m", "http://schemas.microsoft.com/exchange/services/2006/messages");
            xmlnsManager.AddNamespace("t", "http://schemas.microsoft.com/exchange/services/2006/types");

            string ResponseClass =
                xmlResponse.SelectSingleNode("//s:Body/m:GetItemResponse/m:ResponseMessages/m:GetItemResponseMessage",
                xmlnsManager).Attributes["ResponseClass"].InnerText;

            string ResponseCode =
                xmlResponse.SelectSingleNode("//s:Body/m:GetItemResponse/m:ResponseMessages/m:GetItemResponseMessage/m:ResponseCode",
                xmlnsManager).InnerText;

            if (ResponseCode.ToLower() == "noerror")
            {
                List<CExtendedProperty> retProperties = new List<CExtendedProperty>();

                XmlNode messageNode = xmlResponse.SelectSingleNode("//s:Body/m:GetItemResponse/m:ResponseMessages/m:GetItemResponseMessage/m:Items/t:Message", xmlnsManager);
                
                // SelectNodes returns an empty list when the message has no Bcc recipients, so the
                // loop adds nothing and the result stays empty.
                XmlNodeList bccRecipients = messageNode.SelectNodes("./t:BccRecipients/t:Mailbox", xmlnsManager);
                if (bccRecipients != null)
                {
                    foreach (XmlNode bccRecipient in bccRecipients)
                    {
                        CAddressData AddressData = new CAddressData();

                        AddressData.BccName = bccRecipient.SelectSingleNode("./t:Name", xmlnsManager).InnerText;
                        AddressData.BccAddress = bccRecipient.SelectSingleNode("./t:EmailAddress", xmlnsManager).InnerText;

                        AddressesData.AddressesList.Add(AddressData);
                    }
                }
            }

            return AddressesData;
        }
        #endregion

        #region Create Item

        /// <summary>
        /// Saves an empty message without choosing a folder and returns its id and change key.
        /// NoError returns the item, a code of Error in any case throws with the server's
        /// MessageText, and any other code throws with the whole reply XML.
        /// </summary>
        public CItem CreateItem()
        {
            XmlDocument xmlResponse = CreateItemXMLReq(null);
            string ResponseCode = null;
            CItem item = null;

            XmlNamespaceManager xmlnsManager = new XmlNamespaceManager(xmlResponse.NameTable);
            xmlnsManager.AddNamespace("s", "http://schemas.xmlsoap.org/soap/envelope/");
            xmlnsManager.AddNamespace("m", "http://schemas.microsoft.com/exchange/services/2006/messages");
            xmlnsManager.AddNamespace("t", "http://schemas.microsoft.com/exchange/services/2006/types");
            xmlnsManager.AddNamespace("e", "http://schemas.microsoft.com/exchange/services/2006/errors");

            ResponseCode = xmlResponse.SelectSingleNode("//s:Body/m:CreateItemResponse/m:ResponseMessages/m:CreateItemResponseMessage/m:ResponseCode",
                xmlnsManager).InnerText;

            if (ResponseCode.ToLower() == "noerror")
            {
                item = new CItem();

                item.ItemId =
                    xmlResponse.SelectSingleNode("//s:Body/m:CreateItemResponse/m:ResponseMessages/m:CreateItemResponseMessage/m:Items/t:Message/t:ItemId",
                    xmlnsManager).Attributes["Id"].InnerText;

                item.ChangeKey =
                    xmlResponse.SelectSingleNode("//s:Body/m:CreateItemResponse/m:ResponseMessages/m:CreateItemResponseMessage/m:Items/t:Message/t:ItemId",
                    xmlnsManager).Attributes["ChangeKey"].InnerText;

                return item;
            }
            else if (ResponseCode.ToLower() == "error")
            {
                throw new Exception(xmlResponse.SelectSingleNode(
                    "//s:Body/m:CreateItemResponse/m:ResponseMessages/m:CreateItemResponseMessage/m:MessageText", xmlnsManager).InnerText);
            }
            else
            {
                throw new Exception(string.Format("Invalid server response: {0}", xmlResponse.InnerXml));
            }

        }

        /// <summary>
        /// Same handling as the parameterless overload, but the message is saved into the
        /// lower-cased well-known folder, for example sentitems for SentItems.
        /// </summary>
        public CItem CreateItem(WellKnownFolders ToFolderName)
        {
            XmlDocument xmlResponse = CreateItemXMLReq(ToFolderName.ToString().ToLower());
            string ResponseCode = null;
            CItem item = null;

            XmlNamespaceManager xmlnsManager = new XmlNamespaceManager(xmlResponse.NameTable);
            xmlnsManager.AddNamespace("s", "http://schemas.xmlsoap.org/soap/envelope/");
            xmlnsManager.AddNamespace("m", "http://schemas.microsoft.com/exchange/services/2006/messages");
            xmlnsManager.AddNamespace("t", "http://schemas.microsoft.com/exchange/services/2006/types");
            xmlnsManager.AddNamespace("e", "http://schemas.microsoft.com/exchange/services/2006/errors");

            ResponseCode = xmlResponse.SelectSingleNode("//s:Body/m:CreateItemResponse/m:ResponseMessages/m:CreateItemResponseMessage/m:ResponseCode",
                xmlnsManager).InnerText;

            if (ResponseCode.ToLower() == "noerror")
            {
                item = new CItem();

                item.ItemId =
                    xmlResponse.SelectSingleNode("//s:Body/m:CreateItemResponse/m:ResponseMessages/m:CreateItemResponseMessage/m:Items/t:Message/t:ItemId",
                    xmlnsManager).Attributes["Id"].InnerText;

                item.ChangeKey =
                    xmlResponse.SelectSingleNode("//s:Body/m:CreateItemResponse/m:ResponseMessages/m:CreateItemResponseMessage/m:Items/t:Message/t:ItemId",
                    xmlnsManager).Attributes["ChangeKey"].InnerText;

                return item;
            }
            else if (ResponseCode.ToLower() == "error")
            {
                throw new Exception(xmlResponse.SelectSingleNode(
                    "//s:Body/m:CreateItemResponse/m:ResponseMessages/m:CreateItemResponseMessage/m:MessageText", xmlnsManager).InnerText);
            }
            else
            {
                throw new Exception(string.Format("Invalid server response: {0}", xmlResponse.InnerXml));
            }

        }

        /// <summary>
        /// Creates the message from MIME content. The string goes into MimeContent unchanged, so it
        /// must already be base64-encoded MIME text containing no XML markup; this method encodes
        /// nothing itself.
        /// </summary>
        public CItem CreateItem(WellKnownFolders ToFolderName, string MIMEContent)
        {
            XmlDocument xmlResponse = CreateItemXMLReq(ToFolderName.ToString().ToLower(), MIMEContent);
            string ResponseCode = null;
            CItem item = null;

            XmlNamespaceManager xmlnsManager = new XmlNamespaceManager(xmlResponse.NameTable);
            xmlnsManager.AddNamespace("s", "http://schemas.xmlsoap.org/soap/envelope/");
            xmlnsManager.AddNamespace("m", "http://schemas.microsoft.com/exchange/services/2006/messages");
            xmlnsManager.AddNamespace("t", "http://schemas.microsoft.com/exchange/services/2006/types");
            xmlnsManager.AddNamespace("e", "http://schemas.microsoft.com/exchange/services/2006/errors");

            ResponseCode = xmlResponse.SelectSingleNode("//s:Body/m:CreateItemResponse/m:ResponseMessages/m:CreateItemResponseMessage/m:ResponseCode",
                xmlnsManager).InnerText;

            if (ResponseCode.ToLower() == "noerror")
            {
                item = new CItem();

                item.ItemId =
                    xmlResponse.SelectSingleNode("//s:Body/m:CreateItemResponse/m:ResponseMessages/m:CreateItemResponseMessage/m:Items/t:Message/t:ItemId",
                    xmlnsManager).Attributes["Id"].InnerText;

                item.ChangeKey =
                    xmlResponse.SelectSingleNode("//s:Body/m:CreateItemResponse/m:ResponseMessages/m:CreateItemResponseMessage/m:Items/t:Message/t:ItemId",
                    xmlnsManager).Attributes["ChangeKey"].InnerText;

                return item;
            }
            else if (ResponseCode.ToLower() == "error")
            {
                throw new Exception(xmlResponse.SelectSingleNode(
                    "//s:Body/m:CreateItemResponse/m:ResponseMessages/m:CreateItemResponseMessage/m:MessageText", xmlnsManager).InnerText);
            }
            else
            {
                throw new Exception(string.Format("Invalid server response: {0}", xmlResponse.InnerXml));
            }
        }

        /// <summary>
        /// Like the MIME overload, but it also stamps each supplied extended property and the fixed
        /// integer tag 0x0E07 set to MESSAGE_STATUS_FLAG, so every message created this way carries
        /// that value.
        /// </summary>
        public CItem CreateItem(WellKnownFolders ToFolderName, string MIMEContent, List<CExtendedProperty> PropertiesToAdd)
        {
            XmlDocument xmlResponse = CreateItemXMLReq(ToFolderName.ToString().ToLower(),
                MIMEContent, PropertiesToAdd);
 
            string ResponseCode = null;
            CItem item = null;

            XmlNamespaceManager xmlnsManager = new XmlNamespaceManager(xmlResponse.NameTable);
            xmlnsManager.AddNamespace("s", "http://schemas.xmlsoap.org/soap/envelope/");
            xmlnsManager.AddNamespace("m", "http://schemas.microsoft.com/exchange/services/2006/messages");
            xmlnsManager.AddNamespace("t", "http://schemas.microsoft.com/exchange/services/2006/types");
            xmlnsManager.AddNamespace("e", "http://schemas.microsoft.com/exchange/services/2006/errors");

            ResponseCode = xmlResponse.SelectSingleNode("//s:Body/m:CreateItemResponse/m:ResponseMessages/m:CreateItemResponseMessage/m:ResponseCode",
                xmlnsManager).InnerText;

            if (ResponseCode.ToLower() == "noerror")
            {
                item = new CItem();

                item.ItemId =
                    xmlResponse.SelectSingleNode("//s:Body/m:CreateItemResponse/m:ResponseMessages/m:CreateItemResponseMessage/m:Items/t:Message/t:ItemId",
                    xmlnsManager).Attributes["Id"].InnerText;

                item.ChangeKey =
                    xmlResponse.SelectSingleNode("//s:Body/m:CreateItemResponse/m:ResponseMessages/m:CreateItemResponseMessage/m:Items/t:Message/t:ItemId",
                    xmlnsManager).Attributes["ChangeKey"].InnerText;

                return item;
            }
            else if (ResponseCode.ToLower() == "error")
            {
                throw new Exception(xmlResponse.SelectSingleNode(
                    "//s:Body/m:CreateItemResponse/m:ResponseMessages/m:CreateItemResponseMessage/m:MessageText", xmlnsManager).InnerText);
            }
            else
            {
                throw new Exception(string.Format("Invalid server response: {0}", xmlResponse.InnerXml));
            }
        }

        #endregion

        #region Update Item

        /// <summary>
        /// Replaces the item's MIME content and sets each extended property in one UpdateItem with
        /// AlwaysOverwrite, so conflicting server-side changes are overwritten. It returns a
        /// CMessage whose Item holds the new id and change key, and later calls on the item should
        /// use those.
        /// </summary>
        public CMessage UpdateItem(CItem Item, string MIMEContent, List<CExtendedProperty> PropertiesToAdd)
        {
            XmlDocument xmlResponse = UpdateItemXMLReq(Item, MIMEContent, PropertiesToAdd);
            int conflictCount = 0;
            string responseCode = null;
            CItem item = null;
            CMessage message = null;

            XmlNamespaceManager xmlnsManager = new XmlNamespaceManager(xmlResponse.NameTable);
            xmlnsManager.AddNamespace("s", "http://schemas.xmlsoap.org/soap/envelope/");
            xmlnsManager.AddNamespace("m", "http://schemas.microsoft.com/exchange/services/2006/messages");
            xmlnsManager.AddNamespace("t", "http://schemas.microsoft.com/exchange/services/2006/types");
            xmlnsManager.AddNamespace("e", "http://schemas.microsoft.com/exchange/services/2006/errors");

            responseCode = xmlResponse.SelectSingleNode("//s:Body/m:UpdateItemResponse/m:ResponseMessages/m:UpdateItemResponseMessage/m:ResponseCode",
                xmlnsManager).InnerText;

            if (responseCode.ToLower() == "noerror")
            {
                message = new CMessage();
                item = new CItem();

                Int32.TryParse(
                    xmlResponse.SelectSingleNode("//s:Body/m:UpdateItemResponse/m:ResponseMessages/m:UpdateItemResponseMessage/m:ConflictResults/t:Count",
                    xmlnsManager).InnerText,
                    out conflictCount);


                // The id and change key come from the reply, not from the Item argument, because
                // each saved update produces a new change key for the item.
                item.ItemId =
                    xmlResponse.SelectSingleNode("//s:Body/m:UpdateItemResponse/m:ResponseMessages/m:UpdateItemResponseMessage/m:Items/t:Message/t:ItemId",
                    xmlnsManager).Attributes["Id"].InnerText;

                item.ChangeKey =
                    xmlResponse.SelectSingleNode("//s:Body/m:UpdateItemResponse/m:ResponseMessages/m:UpdateItemResponseMessage/m:Items/t:Message/t:ItemId",
                    xmlnsManager).Attributes["ChangeKey"].InnerText;

                message.Item = item;

                return message;


            }
            else if (responseCode.ToLower() == "error")
            {
                throw new Exception(xmlResponse.SelectSingleNode(
                    "//s:Body/m:UpdateItemResponse/m:ResponseMessages/m:UpdateItemResponseMessage/m:MessageText", xmlnsManager).InnerText);
            }
            else
            {
                throw new Exception(string.Format("Invalid server response: {0}", xmlResponse.InnerXml));
            }


        }

        /// <summary>
        /// Appends Bcc addresses to an item. It returns null without a request when the list is
        /// empty or its first entry has no address. Later empty entries are skipped by the builder,
        /// so [a, "", b] appends a and b while ["", b] sends nothing.
        /// </summary>
        public CMessage UpdateBccField(CItem item, CAddressesData addressesData)
        {
            CMessage message = null;

            if (addressesData.AddressesList.Count == 0)
            {
                return message;
            }

            if (string.IsNullOrEmpty(addressesData.AddressesList[0].BccAddress))
            {
                return message;
            }

            XmlDocument xmlResponse = UpdateBccFieldXMLReq(item, addressesData);
            int conflictCount = 0;
            string responseCode = null;
            CItem messageItem = null;

            XmlNamespaceManager xmlnsManager = new XmlNamespaceManager(xmlResponse.NameTable);
            xmlnsManager.AddNamespace("s", "http://schemas.xmlsoap.org/soap/envelope/");
            xmlnsManager.AddNamespace("m", "http://schemas.microsoft.com/exchange/services/2006/messages");
            xmlnsManager.AddNamespace("t", "http://schemas.microsoft.com/exchange/services/2006/types");
            xmlnsManager.AddNamespace("e", "http://schemas.microsoft.com/exchange/services/2006/errors");

            responseCode = xmlResponse.SelectSingleNode("//s:Body/m:UpdateItemResponse/m:ResponseMessages/m:UpdateItemResponseMessage/m:ResponseCode",
                xmlnsManager).InnerText;

            if (responseCode.ToLower() == "noerror")
            {
                message = new CMessage();
                messageItem = new CItem();

                Int32.TryParse(
                    xmlResponse.SelectSingleNode("//s:Body/m:UpdateItemResponse/m:ResponseMessages/m:UpdateItemResponseMessage/m:ConflictResults/t:Count",
                    xmlnsManager).InnerText,
                    out conflictCount);


                messageItem.ItemId =
                    xmlResponse.SelectSingleNode("//s:Body/m:UpdateItemResponse/m:ResponseMessages/m:UpdateItemResponseMessage/m:Items/t:Message/t:ItemId",
                    xmlnsManager).Attributes["Id"].InnerText;

                messageItem.ChangeKey =
                    xmlResponse.SelectSingleNode("//s:Body/m:UpdateItemResponse/m:ResponseMessages/m:UpdateItemResponseMessage/m:Items/t:Message/t:ItemId",
                    xmlnsManager).Attributes["ChangeKey"].InnerText;

                message.Item = messageItem;

                return message;


            }
            else if (responseCode.ToLower() == "error")
            {
                throw new Exception(xmlResponse.SelectSingleNode(
                    "//s:Body/m:UpdateItemResponse/m:ResponseMessages/m:UpdateItemResponseMessage/m:MessageText", xmlnsManager).InnerText);
            }
            else
            {
                throw new Exception(string.Format("Invalid server response: {0}", xmlResponse.InnerXml));
            }
        }

        #endregion

        #region Send Message

        /// <summary>
        /// Send message without "From" header
        /// </summary>
        /// <param name="ToAddress"></param>
        /// <param name="Subject"></param>
        /// <param name="Body"></param>
        /// <param name="FilesToAttach"></param>
        /// <returns></returns>
        public bool SentMessage(string ToAddress, string Subject, string Body, List<string> FilesToAttach)
        {
            // Creates a draft with recipient, subject and HTML body through the private
            // CreateItem. A null item, from a response code other than NoError or Error, makes the
            // method return false without sending.
            CItem messageItem = CreateItem(ToAddress, Subject, Body);
            CAttachment attach = null;

            if (messageItem != null)
            {
                if (FilesToAttach != null)
                {
                    // Each attachment call returns the parent message's new id and change key.
                    // messageItem is replaced with that root item, so the send below uses the
                    // state after the last attachment.
                    foreach (string file in FilesToAttach)
                    {
                        attach = CreateFileAttachment(messageItem, file);
                        messageItem = attach.RootItem;
                    }
                }

                // SendItem also saves a copy to Sent Items. NoError returns true, Error throws
                // with MessageText, and any other code returns false.
                XmlDocument xmlResponse = SendItemXMLReq(messageItem);

                string responseCode = null;

                XmlNamespaceManager xmlnsManager = new XmlNamespaceManager(xmlResponse.NameTable);
                xmlnsManager.AddNamespace("s", "http://schemas.xmlsoap.org/soap/envelope/");
                xmlnsManager.AddNamespace("m", "http://schemas.microsoft.com/exchange/services/2006/messages");
                xmlnsManager.AddNamespace("t", "http://schemas.microsoft.com/exchange/services/2006/types");
                xmlnsManager.AddNamespace("e", "http://schemas.microsoft.com/exchange/services/2006/errors");

                responseCode = xmlResponse.SelectSingleNode("//s:Body/m:SendItemResponse/m:ResponseMessages/m:SendItemResponseMessage/m:ResponseCode",
                    xmlnsManager).InnerText;

                if (responseCode.ToLower() == "noerror")
                {
                    return true;
                }
                else if (responseCode.ToLower() == "error")
                {
                    throw new Exception(xmlResponse.SelectSingleNode(
                        "//s:Body/m:SendItemResponse/m:ResponseMessages/m:SendItemResponseMessage/m:MessageText", xmlnsManager).InnerText);
                }
                else
                {
                    return false;
                }
            }

            return false;
        }

        /// <summary>
        /// Send message with "From" header
        /// </summary>
        /// <param name="ToAddress"></param>
        /// <param name="Subject"></param>
        /// <param name="Body"></param>
        /// <param name="FilesToAttach"></param>
        /// <returns></returns>
        public bool SentMessage(string ToAddress, string FromAddress, string Subject, string Body, List<string> FilesToAttach)
        {
            // Same flow as the overload without a sender, but the draft gets a From mailbox when
            // FromAddress is non-empty. An empty FromAddress produces the same request as the
            // other overload.
            CItem messageItem = CreateItem(ToAddress, FromAddress, Subject, Body);
            CAttachment attach = null;

            if (messageItem != null)
            {
                if (FilesToAttach != null)
                {
                    foreach (string file in FilesToAttach)
                    {
                        attach = CreateFileAttachment(messageItem, file);
                        messageItem = attach.RootItem;
                    }
                }

                XmlDocument xmlResponse = SendItemXMLReq(messageItem);

                string responseCode = null;

                XmlNamespaceManager xmlnsManager = new XmlNamespaceManager(xmlResponse.NameTable);
                xmlnsManager.AddNamespace("s", "http://schemas.xmlsoap.org/soap/envelope/");
                xmlnsManager.AddNamespace("m", "http://schemas.microsoft.com/exchange/services/2006/messages");
                xmlnsManager.AddNamespace("t", "http://schemas.microsoft.com/exchange/services/2006/types");
                xmlnsManager.AddNamespace("e", "http://schemas.microsoft.com/exchange/services/2006/errors");

                responseCode = xmlResponse.SelectSingleNode("//s:Body/m:SendItemResponse/m:ResponseMessages/m:SendItemResponseMessage/m:ResponseCode",
                    xmlnsManager).InnerText;

                if (responseCode.ToLower() == "noerror")
                {
                    return true;
                }
                else if (responseCode.ToLower() == "error")
                {
                    throw new Exception(xmlResponse.SelectSingleNode(
                        "//s:Body/m:SendItemResponse/m:ResponseMessages/m:SendItemResponseMessage/m:MessageText", xmlnsManager).InnerText);
                }
                else
                {
                    return false;
                }
            }

            return false;
        }

        #endregion

        #region Get Folders

        /// <summary>
        /// Lists folders directly under the root only to check the reply. NoError returns with
        /// nothing kept, Error throws with MessageText, and other codes throw with the full reply
        /// XML.
        /// </summary>
        private void GetFolders()
        {
            XmlDocument xmlResponse = GetFoldersXMLReq();

            string responseCode = null;

            XmlNamespaceManager xmlnsManager = new XmlNamespaceManager(xmlResponse.NameTable);
            xmlnsManager.AddNamespace("s", "http://schemas.xmlsoap.org/soap/envelope/");
            xmlnsManager.AddNamespace("m", "http://schemas.microsoft.com/exchange/services/2006/messages");
            xmlnsManager.AddNamespace("t", "http://schemas.microsoft.com/exchange/services/2006/types");
            xmlnsManager.AddNamespace("e", "http://schemas.microsoft.com/exchange/services/2006/errors");

            responseCode = xmlResponse.SelectSingleNode("//s:Body/m:FindFolderResponse/m:ResponseMessages/m:FindFolderResponseMessage/m:ResponseCode",
                xmlnsManager).InnerText;

            if (responseCode.ToLower() == "noerror")
            {
                return;
            }
            else if (responseCode.ToLower() == "error")
            {
                throw new Exception(xmlResponse.SelectSingleNode(
                    "//s:Body/m:FindFolderResponse/m:ResponseMessages/m:FindFolderResponseMessage/m:MessageText", xmlnsManager).InnerText);
            }
            else
            {
                throw new Exception(string.Format("Invalid server response: {0}", xmlResponse.InnerXml));
            }
                
            
        }

        #endregion

        #region XML Requests
        /// <summary>
        /// Returns XmlDocument from http response
        /// </summary>
        /// <param name="Url"></param>
        /// <returns></returns>
        private XmlDocument MakeRawSoapRequest(string Url, string EWSRequestString)
        {
            // Every EWS call goes through here. KeepAlive is off, so each call opens its own
            // connection, and the process account's default network credentials authenticate it.
            HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(Url);
            webRequest.KeepAlive = false;
            webRequest.Method = "POST";
            webRequest.ContentType = "text/xml";
            webRequest.Credentials = CredentialCache.DefaultNetworkCredentials;

            StringBuilder sbRequest = new StringBuilder();
            // The envelope declares the soap, m and t prefixes. Every builder's body uses m: for
            // message elements and t: for type elements, relying on these declarations to be
            // well-formed.
            sbRequest.AppendLine(@"<?xml version=""1.0"" encoding=""utf-8""?>");
            sbRequest.AppendLine(@"<soap:Envelope xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance""");
            sbRequest.AppendLine(@"xmlns:xsd=""http://www.w3.org/2001/XMLSchema""");
            sbRequest.AppendLine(@"xmlns:soap=""http://schemas.xmlsoap.org/soap/envelope/""");
            sbRequest.AppendLine(@"xmlns:m=""http://schemas.microsoft.com/exchange/services/2006/messages""");
            sbRequest.AppendLine(@"xmlns:t=""http://schemas.microsoft.com/exchange/services/2006/types"">");

            sbRequest.AppendLine(@"<soap:Header>");
            // The version element is always sent, taken from the ExchangeVersion enum name, for
            // example Version="Exchange2010" by default.
            sbRequest.AppendLine(@"<t:RequestServerVersion Version=""" + m_ExchangeVersion.ToString() + @""" />");

            // Impersonation is added per request from the current ImpersonateAs value, so changing
            // that property affects every later call, including probes.
            if (!string.IsNullOrEmpty(m_ImpersonateAs))
            {
                sbRequest.AppendLine(@"<t:ExchangeImpersonation>");
                sbRequest.AppendLine(@"<t:ConnectingSID>");
                sbRequest.AppendLine(@"<t:PrimarySmtpAddress>" + m_ImpersonateAs + "</t:PrimarySmtpAddress>");
                sbRequest.AppendLine(@"</t:ConnectingSID>");
                sbRequest.AppendLine(@"</t:ExchangeImpersonation>");
            }

            sbRequest.AppendLine(@"</soap:Header>");
                        
            sbRequest.AppendLine(@"<soap:Body>");

            // The builder's body is appended as-is, so any escaping of values must already be done
            // by the caller that built it.
            sbRequest.Append(EWSRequestString);

            sbRequest.AppendLine(@"</soap:Body>");
            sbRequest.AppendLine("</soap:Envelope>");

            // send request
            byte[] bodyBytes = Encoding.UTF8.GetBytes(sbRequest.ToString());
            // The length is taken from the encoded bytes, so multi-byte characters in subjects or
            // bodies are counted correctly.
            webRequest.ContentLength = bodyBytes.Length;
            using (Stream requestStream = webRequest.GetRequestStream())
            {
                requestStream.Write(bodyBytes, 0, bodyBytes.Length);
                requestStream.Flush();
                requestStream.Close();
            }

            // if web exception thrown
            HttpWebResponse webResponse;
            // Same error path as Autodiscover. A server reply body becomes the new exception's
            // message, while a failure with no HTTP response is rethrown unchanged.
            try
            {
                webResponse = webRequest.GetResponse() as HttpWebResponse;
            }
            catch (WebException webEx)
            {
                if (m_logFile != null)
                {
                    m_logFile.LogInfo(string.Empty);
                    m_logFile.LogInfo(@"MakeRawSoapRequest(); Exc: " + webEx.Message + webEx.StackTrace);
                    m_logFile.LogInfo("MakeRawSoapRequest(); EWS-Url: " + Url);

                    string request = sbRequest.ToString();
                    // Only the first 1500 characters of the request are logged, so large bodies
                    // such as base64 attachments do not flood the log; the thrown exception is
                    // unaffected.
                    if(request.Length > 1500)
                    {
                        request = request.Substring(0, 1500);
                    }

                    m_logFile.LogInfo("MakeRawSoapRequest(); Request: " + (sbRequest == null ? "null" : request));
                }

                HttpWebResponse webExResponse = webEx.Response as HttpWebResponse;
                if (webExResponse == null)
                {
                    throw;
                }

                using (Stream responseStream = webExResponse.GetResponseStream())
                {
                    using (System.IO.StreamReader streamReader = new System.IO.StreamReader(responseStream))
                    {
                        string errorText = streamReader.ReadToEnd();

                        if (m_logFile != null)
                        {
                            m_logFile.LogInfo("MakeRawSoapRequest(); Response: " + errorText);
                            m_logFile.LogInfo(string.Empty);
                        }

                        throw new Exception(errorText);
                    }
                }
            }

            // get response
            string responseContent;

            using (Stream responseStream = webResponse.GetResponseStream())
            {
                using (System.IO.StreamReader streamReader = new System.IO.StreamReader(responseStream))
                {
                    responseContent = streamReader.ReadToEnd();
                }
            }

            XmlDocument xmlResponse = new XmlDocument();

            // Text before the XML declaration is dropped before parsing. A reply without a
            // declaration gives -1 here and Substring throws, and malformed XML makes LoadXml
            // throw XmlException.
            int startPos = responseContent.IndexOf(@"<?xml");

            xmlResponse.LoadXml(responseContent.Substring(startPos));

            return xmlResponse;
        }

        /// <summary>
        /// Request for getting items in specified folder by specified property value
        /// </summary>
        /// <param name="FolderName"></param>
        /// <param name="PropertiesToShow"></param>
        /// <param name="SearchPropertyValue"></param>
        /// <param name="SearchPropertyTagId"></param>
        /// <param name="SearchPropertyType"></param>
        /// <returns></returns>
        private XmlDocument GetItemsByPropertyValueXMLReq(string FolderName, List<CExtendedProperty> PropertiesToShow,
            string SearchPropertyValue, string SearchPropertyTagId, string SearchPropertyType)
        {
            // SecurityElement.Escape replaces <, >, &, quote and apostrophe with entities. A
            // Message-ID such as <id@host> travels as &lt;id@host&gt;, and the server reads back
            // the original text.
            string searchValue = System.Security.SecurityElement.Escape(SearchPropertyValue);
            
            StringBuilder sb = new StringBuilder();

            sb.Append(@"<m:FindItem Traversal=""Shallow"">");
            sb.Append("<m:ItemShape>");
            // IdOnly keeps the reply small: only ItemId, plus any extended properties listed in
            // AdditionalProperties, comes back per message.
            sb.Append("<t:BaseShape>IdOnly</t:BaseShape>");

            if (PropertiesToShow != null && PropertiesToShow.Count > 0)
            {
                sb.Append("<t:AdditionalProperties>");
                foreach(CExtendedProperty prop in PropertiesToShow)
                {
                    sb.Append(@"<t:ExtendedFieldURI PropertySetId=""" + prop.PropertySetId.ToString() + @""" PropertyName=""" + prop.PropertyName + @""" PropertyType=""" + prop.PropertyType + @""" />");
                }
                sb.Append("</t:AdditionalProperties>");
            }

            sb.Append("</m:ItemShape>");

            // The page view caps the result at the first 10 matches counted from the start of the
            // folder; no further pages are requested.
            sb.Append(@"<m:IndexedPageItemView MaxEntriesReturned=""10"" Offset=""0"" BasePoint=""Beginning"" />");

            sb.Append("<m:Restriction>");
            sb.Append("<t:IsEqualTo>");
            // The restriction compares a raw property tag, so the tag and type strings chosen by
            // GetItemsByPropertyValue must agree with the constant's format.
            sb.Append(string.Format(@"<t:ExtendedFieldURI PropertyTag=""{0}"" PropertyType=""{1}"" />", SearchPropertyTagId, SearchPropertyType));
            sb.Append("<t:FieldURIOrConstant>");
            sb.Append(@"<t:Constant Value=""" + searchValue + @""" />");
            sb.Append("</t:FieldURIOrConstant>");
            sb.Append("</t:IsEqualTo>");
            sb.Append("</m:Restriction>");

            sb.Append("<m:ParentFolderIds>");
            // FolderName is lower-cased again here, so the result does not depend on how the
            // caller spelled the folder.
            sb.Append(@"<t:DistinguishedFolderId Id=""" + FolderName.ToLower() + @""" />");
            sb.Append("</m:ParentFolderIds>");
            sb.Append("</m:FindItem>");

            return MakeRawSoapRequest(m_EwsUrl, sb.ToString());
        }


        private XmlDocument GetItemDataXMLReq(CItem Item)
        {
            StringBuilder sb = new StringBuilder();

            sb.Append("<m:GetItem>");
            sb.Append("<m:ItemShape>");
            sb.Append("<t:BaseShape>IdOnly</t:BaseShape>");

            sb.Append("<t:AdditionalProperties>");
            // Only the Bcc recipient list is requested beyond the id, which is all GetItemData
            // reads.
            sb.Append("<t:FieldURI FieldURI=\"message:BccRecipients\"/>");
            sb.Append("</t:AdditionalProperties>");            

            sb.Append("</m:ItemShape>");

            sb.Append("<m:ItemIds>");
            // The change key is sent with the id, so the item must be given as last returned by
            // the server.
            sb.Append(@"<t:ItemId Id=""" + Item.ItemId + @""" ChangeKey=""" + Item.ChangeKey + @"""/>");
            sb.Append("</m:ItemIds>");

            sb.Append("</m:GetItem>");

            return MakeRawSoapRequest(m_EwsUrl, sb.ToString());
        }

        private XmlDocument CreateItemXMLReq(string ToFolderName)
        {
            StringBuilder sb = new StringBuilder();

            // SaveOnly stores the message without sending it; the message is sent only if SendItem
            // is later called with its id.
            sb.Append(@"<m:CreateItem MessageDisposition=""SaveOnly"">");
            // With a null or empty folder, SavedItemFolderId is omitted and the server picks the
            // folder itself.
            if (!string.IsNullOrEmpty(ToFolderName))
            {
                sb.Append("<m:SavedItemFolderId>");
                sb.Append(@"<t:DistinguishedFolderId Id=""" + ToFolderName + @""" />");
                sb.Append("</m:SavedItemFolderId>");
            }

            sb.Append("<m:Items>");
            sb.Append("<t:Message />");
            sb.Append("</m:Items>");
            sb.Append("</m:CreateItem>");


            return MakeRawSoapRequest(m_EwsUrl, sb.ToString());
        }


        private XmlDocument CreateItemXMLReq(string ToFolderName, string MIMEContent)
        {
            StringBuilder sb = new StringBuilder();

            sb.Append(@"<m:CreateItem MessageDisposition=""SaveOnly"">");

            if (!string.IsNullOrEmpty(ToFolderName))
            {
                sb.Append("<m:SavedItemFolderId>");
                sb.Append(@"<t:DistinguishedFolderId Id=""" + ToFolderName + @""" />");
                sb.Append("</m:SavedItemFolderId>");
            }

            sb.Append("<m:Items>");
            sb.Append("<t:Message>");
            // The us-ascii character set describes the base64 text inside MimeContent, not the
            // message's own encoding, which the MIME headers carry.
            sb.Append(@"<t:MimeContent CharacterSet=""us-ascii"">" + MIMEContent + @"</t:MimeContent>");
            sb.Append("</t:Message>");
            sb.Append("</m:Items>");
            sb.Append("</m:CreateItem>");

            return MakeRawSoapRequest(m_EwsUrl, sb.ToString());
        }

        private XmlDocument CreateItemXMLReq(string ToFolderName, string MIMEContent, List<CExtendedProperty> PropertiesToAdd)
        {
            StringBuilder sb = new StringBuilder();

            sb.Append(@"<m:CreateItem MessageDisposition=""SaveOnly"">");

            if (!string.IsNullOrEmpty(ToFolderName))
            {
                sb.Append("<m:SavedItemFolderId>");
                sb.Append(@"<t:DistinguishedFolderId Id=""" + ToFolderName + @""" />");
                sb.Append("</m:SavedItemFolderId>");
            }

            sb.Append("<m:Items>");
            sb.Append("<t:Message>");
            sb.Append(@"<t:MimeContent CharacterSet=""us-ascii"">" + MIMEContent + @"</t:MimeContent>");

            if (PropertiesToAdd != null)
            {
                foreach (CExtendedProperty prop in PropertiesToAdd)
                {
                    sb.Append("<t:ExtendedProperty>");
                    // Guid.ToString gives the hyphenated form, lower-cased here. Name, type and
                    // value are inserted as given, so they must already be valid XML text.
                    sb.Append(@"<t:ExtendedFieldURI PropertySetId=""" + prop.PropertySetId.ToString().ToLower() + @""" PropertyName=""" + prop.PropertyName + @""" PropertyType=""" + prop.PropertyType + @""" />");
                    sb.Append(@"<t:Value>" + prop.PropertyValue + "</t:Value>");
                    sb.Append("</t:ExtendedProperty>");
                }
            }

            sb.Append("<t:ExtendedProperty>");
            // The fixed status property is always added after the caller's properties, even when
            // PropertiesToAdd is null.
            sb.Append(@"<t:ExtendedFieldURI PropertyTag=""0x0E07"" PropertyType=""Integer"" />");
            sb.Append(@"<t:Value>" + MESSAGE_STATUS_FLAG + "</t:Value>");
            sb.Append("</t:ExtendedProperty>");

            sb.Append("</t:Message>");
            sb.Append("</m:Items>");
            sb.Append("</m:CreateItem>");

            return MakeRawSoapRequest(m_EwsUrl, sb.ToString());
        }

        private XmlDocument CreateItemXMLReq(string ToAddress, string Subject, string Body)
        {
            StringBuilder sb = new StringBuilder();

            sb.Append(@"<m:CreateItem MessageDisposition=""SaveOnly"">");
            sb.Append("<m:Items>");
            sb.Append("<t:Message>");
            sb.Append(@"<t:Subject>" + System.Security.SecurityElement.Escape(Subject) + @"</t:Subject>");
            // Escaping applies only to the XML transport. <b> is sent as &lt;b&gt; and the
            // server's parser restores <b>, so the body is still received as HTML.
            sb.Append(@"<t:Body BodyType=""HTML"">" + System.Security.SecurityElement.Escape(Body) + @"</t:Body>");
            sb.Append(@"<t:ToRecipients>");
            sb.Append(@"<t:Mailbox>");
            sb.Append(@"<t:EmailAddress>" + ToAddress + @"</t:EmailAddress>");
            sb.Append(@"</t:Mailbox>");
            sb.Append(@"</t:ToRecipients>");
            sb.Append(@"</t:Message>");
            sb.Append(@"</m:Items>");
            sb.Append(@"</m:CreateItem>");

            return MakeRawSoapRequest(m_EwsUrl, sb.ToString());
        }

        private XmlDocument CreateItemXMLReq(string ToAddress, string FromAddress, string Subject, string Body)
        {
            StringBuilder sb = new StringBuilder();

            sb.Append(@"<m:CreateItem MessageDisposition=""SaveOnly"">");
            sb.Append("<m:Items>");
            sb.Append("<t:Message>");
            sb.Append(@"<t:Subject>" + System.Security.SecurityElement.Escape(Subject) + @"</t:Subject>");
            sb.Append(@"<t:Body BodyType=""HTML"">" + System.Security.SecurityElement.Escape(Body) + @"</t:Body>");

            sb.Append(@"<t:ToRecipients>");
            sb.Append(@"<t:Mailbox>");
            sb.Append(@"<t:EmailAddress>" + ToAddress + @"</t:EmailAddress>");
            sb.Append(@"</t:Mailbox>");
            sb.Append(@"</t:ToRecipients>");

            // From is optional; when it is left out, the server fills in the sender for the
            // mailbox the request acts as.
            if (!string.IsNullOrEmpty(FromAddress))
            {
                sb.Append(@"<t:From>");
                sb.Append(@"<t:Mailbox>");
                sb.Append(@"<t:EmailAddress>" + FromAddress + @"</t:EmailAddress>");
                sb.Append(@"</t:Mailbox>");
                sb.Append(@"</t:From>");
            }


            sb.Append(@"</t:Message>");
            sb.Append(@"</m:Items>");
            sb.Append(@"</m:CreateItem>");

            return MakeRawSoapRequest(m_EwsUrl, sb.ToString());
        }

        private XmlDocument CreateFileAttachmentXMLReq(CItem ParentItem, string FilePath)
        {
            StringBuilder sb = new StringBuilder();

            sb.Append(@"<m:CreateAttachment>");
            // Only the parent id is sent, without a change key. The reply returns the parent's new
            // id and change key, which CreateFileAttachment passes on.
            sb.Append(@"<m:ParentItemId Id=""" + ParentItem.ItemId + @""" />");
            sb.Append(@"<m:Attachments>");
            sb.Append(@"<t:FileAttachment>");
            // Only the file name travels, so a path such as C:\docs\report.pdf produces an
            // attachment named report.pdf.
            sb.Append(@"<t:Name>" + System.Security.SecurityElement.Escape(Path.GetFileName(FilePath)) + @"</t:Name>");
            // The whole file is read into memory and base64-encoded into the request string, about
            // 4/3 of its size, so a 3 MB file becomes about 4 MB of text.
            sb.Append(@"<t:Content>" + Convert.ToBase64String(File.ReadAllBytes(FilePath)) + @"</t:Content>");
            sb.Append(@"</t:FileAttachment>");
            sb.Append(@"</m:Attachments>");
            sb.Append(@"</m:CreateAttachment>");

            return MakeRawSoapRequest(m_EwsUrl, sb.ToString());
        }

        private XmlDocument CopyItemXMLReq(CItem Item, string ToFolderName)
        {
            StringBuilder sb = new StringBuilder();

            // Copies the item, identified by id and change key, into a well-known folder and
            // returns the raw reply; the caller must read the CopyItemResponse itself.
            sb.Append(@"<m:CopyItem>");
            sb.Append(@"<m:ToFolderId>");
            sb.Append(@"<t:DistinguishedFolderId Id=""" + ToFolderName + @""" />");
            sb.Append(@"</m:ToFolderId>");
            sb.Append(@"<m:ItemIds>");
            sb.Append(@"<t:ItemId Id=""" + Item.ItemId + @""" ChangeKey=""" + Item.ChangeKey + @""" />");
            sb.Append(@"</m:ItemIds>");
            sb.Append(@"</m:CopyItem>");

            return MakeRawSoapRequest(m_EwsUrl, sb.ToString());
        }

        private XmlDocument UpdateItemXMLReq(CItem Item, string MIMEContent, List<CExtendedProperty> PropertiesToAdd)
        {
            StringBuilder sb = new StringBuilder();

            // AlwaysOverwrite applies the changes even if the item changed on the server since the
            // given change key was issued.
            sb.Append(@"<m:UpdateItem MessageDisposition=""SaveOnly"" ConflictResolution=""AlwaysOverwrite"">");
            sb.Append("<m:ItemChanges>");
            sb.Append("<t:ItemChange>");
            sb.Append(@"<t:ItemId Id=""" + Item.ItemId + @""" ChangeKey=""" + Item.ChangeKey + @""" />");
            sb.Append("<t:Updates>");
            sb.Append("<t:SetItemField>");
            // The first SetItemField rewrites the message from the supplied MIME content, and the
            // property updates that follow in the same request are applied after it.
            sb.Append(@"<t:FieldURI FieldURI=""item:MimeContent"" />");
            sb.Append("<t:Message>");
            sb.Append(@"<t:MimeContent CharacterSet=""us-ascii"">" + MIMEContent + @"</t:MimeContent>");
            sb.Append("</t:Message>");
            sb.Append("</t:SetItemField>");

            if (PropertiesToAdd != null)
            {
                foreach (CExtendedProperty prop in PropertiesToAdd)
                {
                    sb.Append("<t:SetItemField>");
                    // Each property needs its URI twice: once to name the field being set, and
                    // again inside the Message element that carries the new value.
                    sb.Append(@"<t:ExtendedFieldURI PropertySetId=""" +
                        prop.PropertySetId.ToString().ToLower() + @""" PropertyName=""" +
                        prop.PropertyName + @""" PropertyType=""" + prop.PropertyType + @""" />");

                    sb.Append("<t:Message>");
                    sb.Append("<t:ExtendedProperty>");
                    sb.Append(@"<t:ExtendedFieldURI PropertySetId=""" + prop.PropertySetId.ToString().ToLower() + @""" PropertyName=""" + prop.PropertyName + @""" PropertyType=""" + prop.PropertyType + @""" />");
                    sb.Append(@"<t:Value>" + prop.PropertyValue + @"</t:Value>");
                    sb.Append("</t:ExtendedProperty>");
                    sb.Append("</t:Message>");

                    sb.Append("</t:SetItemField>");
                }
            }
            sb.Append("</t:Updates>");
            sb.Append("</t:ItemChange>");
            sb.Append("</m:ItemChanges>");
            sb.Append("</m:UpdateItem>");

            return MakeRawSoapRequest(m_EwsUrl, sb.ToString());
        }

        private XmlDocument UpdateBccFieldXMLReq(CItem Item, CAddressesData addressesData)
        {
            StringBuilder sb = new StringBuilder();

            // AutoResolve lets the server merge changes when the change key is out of date.
            sb.Append(@"<m:UpdateItem MessageDisposition=""SaveOnly"" ConflictResolution=""AutoResolve"">");
            sb.Append(@"<m:ItemChanges xmlns=""http://schemas.microsoft.com/exchange/services/2006/messages"">");
            sb.Append(@"<t:ItemChange xmlns=""http://schemas.microsoft.com/exchange/services/2006/types"">");
            sb.Append(@"<t:ItemId Id=""" + Item.ItemId + @""" ChangeKey=""" + Item.ChangeKey + @""" />");
            sb.Append(@"<t:Updates>");

            // Entries with empty addresses are skipped, so each non-empty address produces exactly
            // one append block.
            foreach(CAddressData data in addressesData.AddressesList)
            {
                if(string.IsNullOrEmpty(data.BccAddress))
                {
                    continue;
                }

                // AppendToItemField adds recipients to the existing Bcc list rather than replacing
                // it, so calling this twice with the same address sends it twice.
                sb.Append(@"<t:AppendToItemField>");
                sb.Append(@"<t:FieldURI FieldURI=""message:BccRecipients"" />");
                sb.Append(@"<t:Message>");
                sb.Append(@"<t:BccRecipients>");
                sb.Append(@"<t:Mailbox>");
                sb.Append(@"<t:EmailAddress>");

                sb.Append(data.BccAddress);

                sb.Append(@"</t:EmailAddress>");
                sb.Append(@"</t:Mailbox>");
                sb.Append(@"</t:BccRecipients>");
                sb.Append(@"</t:Message>");
                sb.Append(@"</t:AppendToItemField>");
            }

            sb.Append(@"</t:Updates>");
            sb.Append(@"</t:ItemChange>");
            sb.Append(@"</m:ItemChanges>");
            sb.Append(@"</m:UpdateItem>");

            return MakeRawSoapRequest(m_EwsUrl, sb.ToString());
        }

        private XmlDocument SendItemXMLReq(CItem Item)
        {
            StringBuilder sb = new StringBuilder();

            // SaveItemToFolder with an explicit SavedItemFolderId stores the sent copy in the
            // folder named below.
            sb.Append(@"<m:SendItem SaveItemToFolder=""true"">");
            sb.Append(@"<m:ItemIds>");
            sb.Append(@"<t:ItemId Id=""" + Item.ItemId + @""" ChangeKey=""" + Item.ChangeKey + @""" />");
            sb.Append(@"</m:ItemIds>");
            sb.Append(@"<m:SavedItemFolderId>");
            // The enum name lower-cased gives the distinguished id sentitems.
            sb.Append(@"<t:DistinguishedFolderId Id=""" + WellKnownFolders.SentItems.ToString().ToLower() + @""" />");
            sb.Append(@"</m:SavedItemFolderId>");
            sb.Append(@"</m:SendItem>");

            return MakeRawSoapRequest(m_EwsUrl, sb.ToString());
        }

        private XmlDocument GetFoldersXMLReq()
        {
            StringBuilder sb = new StringBuilder();

            // Shallow traversal lists only the immediate children of the root folder, with ids
            // only.
            sb.Append("<m:FindFolder Traversal=\"Shallow\">");
            sb.Append("<m:FolderShape>");
            sb.Append("<t:BaseShape>IdOnly</t:BaseShape>");
            sb.Append("</m:FolderShape>");
            sb.Append("<m:ParentFolderIds>");
            sb.Append("<t:DistinguishedFolderId Id=\"root\" />");
            sb.Append("</m:ParentFolderIds>");
            sb.Append("</m:FindFolder>");
            
            return MakeRawSoapRequest(m_EwsUrl, sb.ToString());
        }
        #endregion

        #region WebMethodCalls
        /// <summary>
        /// Unlike the public CreateItem overloads, a response code other than NoError or Error
        /// returns null instead of throwing; SentMessage turns that null into false.
        /// </summary>
        private CItem CreateItem(string ToAddress, string Subject, string Body)
        {
            XmlDocument xmlResponse = CreateItemXMLReq(ToAddress, Subject, Body);
            string ResponseCode = null;
            CItem item = null;

            XmlNamespaceManager xmlnsManager = new XmlNamespaceManager(xmlResponse.NameTable);
            xmlnsManager.AddNamespace("s", "http://schemas.xmlsoap.org/soap/envelope/");
            xmlnsManager.AddNamespace("m", "http://schemas.microsoft.com/exchange/services/2006/messages");
            xmlnsManager.AddNamespace("t", "http://schemas.microsoft.com/exchange/services/2006/types");
            xmlnsManager.AddNamespace("e", "http://schemas.microsoft.com/exchange/services/2006/errors");

            ResponseCode = xmlResponse.SelectSingleNode("//s:Body/m:CreateItemResponse/m:ResponseMessages/m:CreateItemResponseMessage/m:ResponseCode",
                xmlnsManager).InnerText;

            if (ResponseCode.ToLower() == "noerror")
            {
                item = new CItem();

                item.ItemId =
                    xmlResponse.SelectSingleNode("//s:Body/m:CreateItemResponse/m:ResponseMessages/m:CreateItemResponseMessage/m:Items/t:Message/t:ItemId",
                    xmlnsManager).Attributes["Id"].InnerText;

                item.ChangeKey =
                    xmlResponse.SelectSingleNode("//s:Body/m:CreateItemResponse/m:ResponseMessages/m:CreateItemResponseMessage/m:Items/t:Message/t:ItemId",
                    xmlnsManager).Attributes["ChangeKey"].InnerText;

            }
            else if (ResponseCode.ToLower() == "error")
            {
                throw new Exception(xmlResponse.SelectSingleNode(
                    "//s:Body/m:CreateItemResponse/m:ResponseMessages/m:CreateItemResponseMessage/m:MessageText", xmlnsManager).InnerText);
            }

            return item;
        }

        /// <summary>
        /// Same handling as the three-argument overload; the From mailbox is added by the builder
        /// only when FromAddress is non-empty.
        /// </summary>
        private CItem CreateItem(string ToAddress, string FromAddress, string Subject, string Body)
        {
            XmlDocument xmlResponse = CreateItemXMLReq(ToAddress, FromAddress, Subject, Body);
            string ResponseCode = null;
            CItem item = null;

            XmlNamespaceManager xmlnsManager = new XmlNamespaceManager(xmlResponse.NameTable);
            xmlnsManager.AddNamespace("s", "http://schemas.xmlsoap.org/soap/envelope/");
            xmlnsManager.AddNamespace("m", "http://schemas.microsoft.com/exchange/services/2006/messages");
            xmlnsManager.AddNamespace("t", "http://schemas.microsoft.com/exchange/services/2006/types");
            xmlnsManager.AddNamespace("e", "http://schemas.microsoft.com/exchange/services/2006/errors");

            ResponseCode = xmlResponse.SelectSingleNode("//s:Body/m:CreateItemResponse/m:ResponseMessages/m:CreateItemResponseMessage/m:ResponseCode",
                xmlnsManager).InnerText;

            if (ResponseCode.ToLower() == "noerror")
            {
                item = new CItem();

                item.ItemId =
                    xmlResponse.SelectSingleNode("//s:Body/m:CreateItemResponse/m:ResponseMessages/m:CreateItemResponseMessage/m:Items/t:Message/t:ItemId",
                    xmlnsManager).Attributes["Id"].InnerText;

                item.ChangeKey =
                    xmlResponse.SelectSingleNode("//s:Body/m:CreateItemResponse/m:ResponseMessages/m:CreateItemResponseMessage/m:Items/t:Message/t:ItemId",
                    xmlnsManager).Attributes["ChangeKey"].InnerText;

            }
            else if (ResponseCode.ToLower() == "error")
            {
                throw new Exception(xmlResponse.SelectSingleNode(
                    "//s:Body/m:CreateItemResponse/m:ResponseMessages/m:CreateItemResponseMessage/m:MessageText", xmlnsManager).InnerText);
            }

            return item;
        }

        /// <summary>
        /// Reads the new attachment id and, from the same AttachmentId element, the parent
        /// message's updated id and change key. It returns null for codes other than NoError or
        /// Error.
        /// </summary>
        private CAttachment CreateFileAttachment(CItem ParentItem, string FilePath)
        {
            XmlDocument xmlResponse = CreateFileAttachmentXMLReq(ParentItem, FilePath);
            string ResponseCode = null;
            CAttachment attachment = null;

            XmlNamespaceManager xmlnsManager = new XmlNamespaceManager(xmlResponse.NameTable);
            xmlnsManager.AddNamespace("s", "http://schemas.xmlsoap.org/soap/envelope/");
            xmlnsManager.AddNamespace("m", "http://schemas.microsoft.com/exchange/services/2006/messages");
            xmlnsManager.AddNamespace("t", "http://schemas.microsoft.com/exchange/services/2006/types");
            xmlnsManager.AddNamespace("e", "http://schemas.microsoft.com/exchange/services/2006/errors");

            ResponseCode = xmlResponse.SelectSingleNode("//s:Body/m:CreateAttachmentResponse/m:ResponseMessages/m:CreateAttachmentResponseMessage/m:ResponseCode",
                xmlnsManager).InnerText;

            if (ResponseCode.ToLower() == "noerror")
            {
                attachment = new CAttachment();
                attachment.RootItem = new CItem();

                attachment.AttachmentId =
                    xmlResponse.SelectSingleNode("//s:Body/m:CreateAttachmentResponse/m:ResponseMessages/m:CreateAttachmentResponseMessage/m:Attachments/t:FileAttachment/t:AttachmentId",
                    xmlnsManager).Attributes["Id"].InnerText;

                attachment.RootItem.ItemId =
                    xmlResponse.SelectSingleNode("//s:Body/m:CreateAttachmentResponse/m:ResponseMessages/m:CreateAttachmentResponseMessage/m:Attachments/t:FileAttachment/t:AttachmentId",
                    xmlnsManager).Attributes["RootItemId"].InnerText;

                attachment.RootItem.ChangeKey =
                    xmlResponse.SelectSingleNode("//s:Body/m:CreateAttachmentResponse/m:ResponseMessages/m:CreateAttachmentResponseMessage/m:Attachments/t:FileAttachment/t:AttachmentId",
                    xmlnsManager).Attributes["RootItemChangeKey"].InnerText;
            }
            else if (ResponseCode.ToLower() == "error")
            {
                throw new Exception(xmlResponse.SelectSingleNode(
                    "//s:Body/m:CreateAttachmentResponse/m:ResponseMessages/m:CreateAttachmentResponseMessage/m:MessageText", xmlnsManager).InnerText);
            }

            return attachment;
        }
        #endregion

        #region AD

        /// <summary>
        /// Returns null when the domain cannot be determined; otherwise it builds an https URL for
        /// the domain's autodiscover/autodiscover.xml path.
        /// </summary>
        private Uri GetRedirectionUrl()
        {
            string domainName = GetDomainName();

            if (!string.IsNullOrEmpty(domainName))
            {
                // https://local.domain
                return new Uri(string.Format("https://{0}/autodiscover/autodiscover.xml", domainName));
            }

            return null;
        }

        /// <summary>
        /// Return host from Service Connection Point in AD
        /// </summary>
        /// <param name="domainName"></param>
        /// <returns></returns>
        private List<string> GetScpUrlList(string domainName)
        {
            // Collects Autodiscover URLs from directory service connection points, ordered by
            // site. Same-site entries come first, then entries without a site keyword, then
            // entries naming another site. With results A(Site=X), B(none), C(Site=Y), D(none) and
            // site X, the list is A, D, B, C. Duplicates are dropped and the list is empty when
            // the site is unknown.
            string selected = null;
            string domainScp = null;
            string ldapQuery = null;
            string config = null;

            List<string> hostList = new List<string>();

            // get config
            ldapQuery = "LDAP://RootDSE";
            // RootDSE supplies the configurationNamingContext, and the search below starts from
            // that partition.
            DirectoryEntry entry = new DirectoryEntry(ldapQuery);
            config = entry.Properties["configurationNamingContext"].Value as string;
            entry.Dispose();

            // search SCP
            DirectoryEntry scpContainer = new DirectoryEntry(@"LDAP://" + config);
            DirectorySearcher searcher = new DirectorySearcher(scpContainer);

            // filter SCP by max version
            searcher.Filter = "(&(objectClass=serviceConnectionPoint)(|(keywords="
                 + "67661d7F-8FC4-4fa7-BFAC-E1D7794C1F68)(keywords=77378F46-2C66-4aa9-A6A6-3E7A48B19596)))";

            // define properties
            searcher.PropertiesToLoad.Add("keywords");
            // Only the keywords and the binding URL are loaded, which is all that either pass
            // reads.
            searcher.PropertiesToLoad.Add("serviceBindingInformation");

            SearchResultCollection searchResults = searcher.FindAll();

            foreach (SearchResult searchResult in searchResults)
            {

                ResultPropertyValueCollection values = searchResult.Properties["keywords"];
                // The first pass keeps the binding of the first entry whose only keyword is the
                // first GUID in the filter; only the second GUID's entries are added to the
                // returned list.
                if (values.Contains("67661d7F-8FC4-4fa7-BFAC-E1D7794C1F68"))
                {
                    string binding = searchResult.Properties[
                        "serviceBindingInformation"][0] as string;

                    if (values.Count == 1 && string.IsNullOrEmpty(domainScp))
                    {
                        domainScp = binding;
                    }
                }
            }

            // Without a site name the method returns the empty list, so AutodiscoverUrl falls back
            // to the domain-based URL.
            string siteName = GetSiteName();

            if (string.IsNullOrEmpty(siteName))
            {
                // The search results, searcher and container are disposed on both exit paths.
                searchResults.Dispose();
                searcher.Dispose();
                scpContainer.Dispose();
                return hostList;
            }

            string siteFilter = "Site=" + siteName;
            List<string> siteScp = new List<string>();

            foreach (SearchResult searchResult in searchResults)
            {
                ResultPropertyValueCollection values =
                    searchResult.Properties["keywords"];
                
                // The second pass keeps only entries tagged with the second GUID in the filter and
                // places each binding by its site keywords.
                if (values.Contains("77378F46-2C66-4aa9-A6A6-3E7A48B19596"))
                {
                    selected = searchResult.Properties[
                        "serviceBindingInformation"][0] as string;

                    // The site test is an exact, case-sensitive match of the "Site=" keyword
                    // against the computer's site name.
                    if (values.Contains(siteFilter))
                    {
                        if (!hostList.Contains(selected))
                        {
                            hostList.Add(selected);
                        }
                    }
                    else
                    {
                        bool namesOtherSite = false;

                        foreach (string str in values)
                        {
                            // The prefix check ignores case, so any "Site=" keyword, in any letter
                            // case, marks the entry as naming another site.
                            namesOtherSite |= str.StartsWith("Site=",
                                StringComparison.InvariantCultureIgnoreCase);
                        }

                        if (!siteScp.Contains(selected))
                        {
                            // Entries without a site are inserted at the front, so the last one
                            // found comes first, while entries for other sites keep their search
                            // order at the end.
                            if (!namesOtherSite)
                            {
                                siteScp.Insert(0, selected);
                            }
                            else
                            {
                                siteScp.Add(selected);
                            }
                        }
                    }
                }
            }

            searchResults.Dispose();
            searcher.Dispose();
            scpContainer.Dispose();

            // Site-less and other-site bindings follow the same-site ones; the Contains check
            // keeps a URL already listed from appearing twice.
            if (siteScp.Count > 0)
            {
                foreach (string str in siteScp)
                {
                    if (!hostList.Contains(str))
                    {
                        hostList.Add(str);
                    }
                }
            }

            return hostList;
        }

        /// <summary>
        /// Returns the name of the first domain of the computer's Active Directory site, or null
        /// for the three directory exceptions caught below; any other exception reaches the caller.
        /// </summary>
        private string GetDomainName()
        {
            try
            {
                return ActiveDirectorySite.GetComputerSite().Domains[0].Name;
            }
            catch (ActiveDirectoryObjectNotFoundException)
            {
                return null;
            }
            catch (ActiveDirectoryOperationException)
            {
                return null;
            }
            catch (ActiveDirectoryServerDownException)
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the computer's Active Directory site name, or null for the same three directory
        /// exceptions as GetDomainName.
        /// </summary>
        private string GetSiteName()
        {
            try
            {
                return ActiveDirectorySite.GetComputerSite().Name;
            }
            catch (ActiveDirectoryObjectNotFoundException)
            {
                return null;
            }
            catch (ActiveDirectoryOperationException)
            {
                return null;
            }
            catch (ActiveDirectoryServerDownException)
            {
                return null;
            }
        }
        #endregion

        /// <summary>
        /// Probes the localhost candidate and returns it only if the probe succeeds; a failure
        /// throws. Storing it as the endpoint is left to the caller, as Initialize does.
        /// </summary>
        public string GetLocalhostEwsUrl()
        {
            // throws exception
            TestEws(m_strLocalEwsUrl);

            return m_strLocalEwsUrl;
        }

        /// <summary>
        /// Changes only the candidate URL; nothing is tested and m_EwsUrl is not touched until
        /// Initialize or GetLocalhostEwsUrl runs.
        /// </summary>
        public void SetLocalhostEwsUrl(string strUrl)
        {
            m_strLocalEwsUrl = strUrl;
        }

        /// <summary>
        /// Reads the EWSUrl key from appSettings. It returns null or empty when the key is absent
        /// or blank, and throws when a value is present but fails the probe.
        /// </summary>
        private string GetEwsUrlFromXML()
        {
            string EwsUrlFromXML = ConfigurationManager.AppSettings["EWSUrl"];

            if (!string.IsNullOrEmpty(EwsUrlFromXML))
            {
                // throws exception
                TestEws(EwsUrlFromXML);
            }

            return EwsUrlFromXML;
        }

        /// <summary>
        /// Probes an endpoint by asking for the Inbox folder id. Success here depends only on the
        /// request completing and the reply parsing as XML. Any failure is logged and rethrown as a
        /// new Exception whose message names the URL and includes the original message.
        /// </summary>
        private void TestEws(string strUrl)
        {
            if (m_logFile != null)
            {
                m_logFile.LogInfo(string.Format("Testing EWS. URL: {0}", strUrl));
            }

            // request "Get Inbox"
            StringBuilder sb = new StringBuilder();
            sb.Append("<m:GetFolder>");
            sb.Append("<m:FolderShape>");
            sb.Append("<t:BaseShape>IdOnly</t:BaseShape>");
            sb.Append("</m:FolderShape>");
            sb.Append("<m:FolderIds>");
            // MakeRawSoapRequest adds the impersonation header when ImpersonateAs is set, so the
            // probe reads that mailbox's Inbox; set ImpersonateAs before Initialize if the probe
            // should check it.
            sb.Append("<t:DistinguishedFolderId Id=\"inbox\" />");
            sb.Append("</m:FolderIds>");
            sb.Append("</m:GetFolder>");

            XmlDocument xmlRes = null;

            try
            {
                xmlRes = MakeRawSoapRequest(strUrl, sb.ToString());
                if (m_logFile != null)
                {
                    m_logFile.LogInfo("Test result: OK");
                }
            }
            catch (Exception exc)
            {
                string sMsg = "Unable to connect to EWS on address: " + strUrl + ". " + Environment.NewLine + exc.Message;

                if (m_logFile != null)
                {
                    m_logFile.LogInfo("TestEws(); Exc: " + sMsg + exc.StackTrace);
                    m_logFile.LogInfo("TestEws(); XmlRes: " + (xmlRes == null ? "null" : xmlRes.OuterXml));
                }

                throw new Exception(sMsg);
            }
        }
    }
}
