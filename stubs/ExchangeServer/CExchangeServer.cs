// Part of the Exchange stand-in (see Program.cs): answers the EWS operations that BrareDor
// sends, and Autodiscover (Outlook schema 2006), on System.Net.HttpListener.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;

namespace ExchangeServer
{
    /// <summary>
    /// An EWS answer that a request item gets instead of NoError.
    /// </summary>
    public class CEwsException : Exception
    {
        public string Code { get; private set; }

        public CEwsException(string strCode, string strMessage)
            : base(strMessage)
        {
            Code = strCode;
        }
    }

    /// <summary>
    /// Serves /ews/exchange.asmx and /autodiscover/autodiscover.xml under one prefix.
    /// </summary>
    public class CExchangeServer
    {
        const string SOAP_NS = "http://schemas.xmlsoap.org/soap/envelope/";
        const string MESSAGES_NS = "http://schemas.microsoft.com/exchange/services/2006/messages";
        const string TYPES_NS = "http://schemas.microsoft.com/exchange/services/2006/types";
        const string AUTODISCOVER_REQUEST_NS = "http://schemas.microsoft.com/exchange/autodiscover/outlook/requestschema/2006";
        const string AUTODISCOVER_NS = "http://schemas.microsoft.com/exchange/autodiscover/responseschema/2006";
        const string AUTODISCOVER_OUTLOOK_NS = "http://schemas.microsoft.com/exchange/autodiscover/outlook/responseschema/2006a";

        /// <summary>
        /// Key of PR_SEARCH_KEY in CStoredItem.Properties.
        /// </summary>
        public static readonly string SearchKey = "tag:" + 0x300B;

        /// <summary>
        /// Key of PR_INTERNET_MESSAGE_ID in CStoredItem.Properties.
        /// </summary>
        public static readonly string MessageIdKey = "tag:" + 0x1035;

        private HttpListener m_Listener = new HttpListener();
        private string m_strAccount;
        private TextWriter m_Log;
        private Dictionary<string, CMailbox> m_Mailboxes = new Dictionary<string, CMailbox>(StringComparer.OrdinalIgnoreCase);
        private object m_Lock = new object();
        private int m_iChanges = 0;
        private XmlNamespaceManager m_Ns;

        /// <summary>
        /// A server on the prefix (such as http://localhost:8080/) whose own account is strAccount.
        /// </summary>
        public CExchangeServer(string strPrefix, string strAccount, TextWriter log)
        {
            m_Listener.Prefixes.Add(strPrefix);
            m_strAccount = strAccount;
            m_Log = TextWriter.Synchronized(log);
        }

        public void Start()
        {
            m_Listener.Start();
            Thread oThread = new Thread(Listen);
            oThread.IsBackground = true;
            oThread.Start();
        }

        public void Stop()
        {
            m_Listener.Close();
        }

        /// <summary>
        /// The mailbox of an address, made on first use.
        /// </summary>
        public CMailbox GetMailbox(string strAddress)
        {
            lock (m_Lock)
            {
                CMailbox oMailbox;
                if (!m_Mailboxes.TryGetValue(strAddress, out oMailbox))
                {
                    oMailbox = new CMailbox(strAddress);
                    m_Mailboxes.Add(strAddress, oMailbox);
                }
                return oMailbox;
            }
        }

        private void Listen()
        {
            while (true)
            {
                HttpListenerContext oContext;
                try
                {
                    oContext = m_Listener.GetContext();
                }
                catch (Exception)
                {
                    // stopped
                    return;
                }

                string strAnswer;
                try
                {
                    lock (m_Lock)
                    {
                        strAnswer = Answer(oContext.Request);
                    }
                }
                catch (Exception e)
                {
                    m_Log.WriteLine("Fault: " + e.Message);
                    oContext.Response.StatusCode = 500;
                    strAnswer = Fault(e.Message);
                }

                try
                {
                    byte[] answer = new UTF8Encoding(false).GetBytes(strAnswer);
                    oContext.Response.ContentType = "text/xml; charset=utf-8";
                    oContext.Response.ContentLength64 = answer.Length;
                    oContext.Response.OutputStream.Write(answer, 0, answer.Length);
                    oContext.Response.Close();
                }
                catch (Exception e)
                {
                    m_Log.WriteLine("Answer not sent: " + e.Message);
                }
            }
        }

        /// <summary>
        /// The answer to a request; throws for a request that can't be read.
        /// </summary>
        private string Answer(HttpListenerRequest oRequest)
        {
            XmlDocument oXml = new XmlDocument();
            oXml.XmlResolver = null;
            oXml.Load(oRequest.InputStream);

            m_Ns = new XmlNamespaceManager(oXml.NameTable);
            m_Ns.AddNamespace("s", SOAP_NS);
            m_Ns.AddNamespace("m", MESSAGES_NS);
            m_Ns.AddNamespace("t", TYPES_NS);
            m_Ns.AddNamespace("a", AUTODISCOVER_REQUEST_NS);

            string strPath = oRequest.Url.AbsolutePath.ToLower();
            if (strPath == "/autodiscover/autodiscover.xml")
            {
                return Autodiscover(oXml, oRequest.Url);
            }
            if (strPath == "/ews/exchange.asmx")
            {
                return Ews(oXml);
            }
            throw new Exception("No service at " + oRequest.Url.AbsolutePath);
        }

        #region EWS

        private string Ews(XmlDocument oRequest)
        {
            XmlElement oOperation = Select(oRequest, "/s:Envelope/s:Body/m:*");
            if (oOperation == null)
            {
                throw new Exception("The request has no EWS operation.");
            }

            XmlElement oVersion = Select(oRequest, "/s:Envelope/s:Header/t:RequestServerVersion");
            XmlElement oImpersonated = Select(oRequest, "/s:Envelope/s:Header/t:ExchangeImpersonation/t:ConnectingSID/t:PrimarySmtpAddress");
            CMailbox oMailbox = GetMailbox(oImpersonated != null ? oImpersonated.InnerText : m_strAccount);

            m_Log.WriteLine("{0} mailbox={1} version={2}", oOperation.LocalName, oMailbox.Address,
                oVersion != null ? oVersion.GetAttribute("Version") : "");

            CEwsResponse oResponse = new CEwsResponse(oOperation.LocalName);
            switch (oOperation.LocalName)
            {
                case "GetFolder":
                    GetFolder(oOperation, oMailbox, oResponse);
                    break;
                case "CreateItem":
                    CreateItem(oOperation, oMailbox, oResponse);
                    break;
                case "FindItem":
                    FindItem(oOperation, oMailbox, oResponse);
                    break;
                case "GetItem":
                    GetItem(oOperation, oMailbox, oResponse);
                    break;
                case "UpdateItem":
                    UpdateItem(oOperation, oMailbox, oResponse);
                    break;
                case "CreateAttachment":
                    CreateAttachment(oOperation, oMailbox, oResponse);
                    break;
                case "SendItem":
                    SendItem(oOperation, oMailbox, oResponse);
                    break;
                default:
                    throw new Exception("The operation " + oOperation.LocalName + " is not supported.");
            }
            return oResponse.Document.OuterXml;
        }

        private void GetFolder(XmlElement oOperation, CMailbox oMailbox, CEwsResponse oResponse)
        {
            foreach (XmlElement oFolderId in SelectAll(oOperation, "m:FolderIds/t:DistinguishedFolderId"))
            {
                oResponse.Run(oMessage =>
                {
                    string strFolder = CheckFolder(oMailbox, oFolderId.GetAttribute("Id"));
                    XmlElement oId = CEwsResponse.Add(CEwsResponse.Add(CEwsResponse.Add(oMessage, "m:Folders"), "t:Folder"), "t:FolderId");
                    oId.SetAttribute("Id", Convert.ToBase64String(Encoding.UTF8.GetBytes(oMailbox.Address + "/" + strFolder)));
                    oId.SetAttribute("ChangeKey", "AQAAAA==");
                });
            }
        }

        private void CreateItem(XmlElement oOperation, CMailbox oMailbox, CEwsResponse oResponse)
        {
            if (oOperation.GetAttribute("MessageDisposition") != "SaveOnly")
            {
                throw new Exception("Only MessageDisposition SaveOnly is supported.");
            }
            XmlElement oFolderId = Select(oOperation, "m:SavedItemFolderId/t:DistinguishedFolderId");

            foreach (XmlElement oMessageXml in SelectAll(oOperation, "m:Items/t:Message"))
            {
                oResponse.Run(oMessage =>
                {
                    CStoredItem oItem = new CStoredItem(NewId(), CheckFolder(oMailbox, oFolderId != null ? oFolderId.GetAttribute("Id") : "drafts"));
                    byte[] searchKey = new byte[16];
                    new RNGCryptoServiceProvider().GetBytes(searchKey);
                    oItem.Properties[SearchKey] = Convert.ToBase64String(searchKey);

                    foreach (XmlElement oField in SelectAll(oMessageXml, "t:*"))
                    {
                        switch (oField.LocalName)
                        {
                            case "MimeContent":
                                ApplyMime(oItem, oField.InnerText);
                                break;
                            case "Subject":
                                oItem.Subject = oField.InnerText;
                                break;
                            case "Body":
                                oItem.Body = oField.InnerText;
                                break;
                            case "ToRecipients":
                                oItem.To.AddRange(SelectAll(oField, "t:Mailbox/t:EmailAddress").Select(oAddress => oAddress.InnerText));
                                break;
                            case "From":
                                oItem.From = Select(oField, "t:Mailbox/t:EmailAddress").InnerText;
                                break;
                            case "ExtendedProperty":
                                oItem.Properties[PropertyKey(Select(oField, "t:ExtendedFieldURI"))] = Select(oField, "t:Value").InnerText;
                                break;
                            default:
                                throw new Exception("The field " + oField.LocalName + " is not supported.");
                        }
                    }

                    Change(oItem);
                    oMailbox.Items.Add(oItem);
                    m_Log.WriteLine("Created item {0} in {1}/{2}: {3}", oItem.ItemId, oMailbox.Address, oItem.Folder, oItem.Subject);
                    AddItemId(CEwsResponse.Add(CEwsResponse.Add(oMessage, "m:Items"), "t:Message"), oItem);
                });
            }
        }

        private void FindItem(XmlElement oOperation, CMailbox oMailbox, CEwsResponse oResponse)
        {
            XmlElement oFolderId = Select(oOperation, "m:ParentFolderIds/t:DistinguishedFolderId");
            XmlElement oView = Select(oOperation, "m:IndexedPageItemView");
            int iMax = oView != null ? Int32.Parse(oView.GetAttribute("MaxEntriesReturned")) : Int32.MaxValue;
            int iOffset = oView != null ? Int32.Parse(oView.GetAttribute("Offset")) : 0;

            XmlElement oRestriction = Select(oOperation, "m:Restriction");
            XmlElement oEqualField = Select(oOperation, "m:Restriction/t:IsEqualTo/t:ExtendedFieldURI");
            XmlElement oConstant = Select(oOperation, "m:Restriction/t:IsEqualTo/t:FieldURIOrConstant/t:Constant");
            if (oRestriction != null && (oEqualField == null || oConstant == null))
            {
                throw new Exception("Only IsEqualTo on an extended property and a constant is supported.");
            }
            string strKey = oEqualField != null ? PropertyKey(oEqualField) : null;

            oResponse.Run(oMessage =>
            {
                string strValue;
                List<CStoredItem> items = oMailbox.InFolder(CheckFolder(oMailbox, oFolderId.GetAttribute("Id")))
                    .Where(oItem => strKey == null
                        || (oItem.Properties.TryGetValue(strKey, out strValue) && strValue == oConstant.GetAttribute("Value")))
                    .ToList();

                XmlElement oRoot = CEwsResponse.Add(oMessage, "m:RootFolder");
                oRoot.SetAttribute("IndexedPagingOffset", Math.Min(items.Count, iOffset + iMax).ToString());
                oRoot.SetAttribute("TotalItemsInView", items.Count.ToString());
                oRoot.SetAttribute("IncludesLastItemInRange", (iOffset + iMax >= items.Count).ToString().ToLower());
                XmlElement oItems = CEwsResponse.Add(oRoot, "t:Items");

                foreach (CStoredItem oItem in items.Skip(iOffset).Take(iMax))
                {
                    XmlElement oMessageXml = CEwsResponse.Add(oItems, "t:Message");
                    AddItemId(oMessageXml, oItem);
                    foreach (XmlElement oField in SelectAll(oOperation, "m:ItemShape/t:AdditionalProperties/t:ExtendedFieldURI"))
                    {
                        if (oItem.Properties.TryGetValue(PropertyKey(oField), out strValue))
                        {
                            XmlElement oProperty = CEwsResponse.Add(oMessageXml, "t:ExtendedProperty");
                            oProperty.AppendChild(oProperty.OwnerDocument.ImportNode(oField, false));
                            CEwsResponse.Add(oProperty, "t:Value", strValue);
                        }
                    }
                }
            });
        }

        private void GetItem(XmlElement oOperation, CMailbox oMailbox, CEwsResponse oResponse)
        {
            bool bBcc = Select(oOperation, "m:ItemShape/t:AdditionalProperties/t:FieldURI[@FieldURI='message:BccRecipients']") != null;

            foreach (XmlElement oItemId in SelectAll(oOperation, "m:ItemIds/t:ItemId"))
            {
                oResponse.Run(oMessage =>
                {
                    CStoredItem oItem = FindItem(oMailbox, oItemId.GetAttribute("Id"));
                    XmlElement oMessageXml = CEwsResponse.Add(CEwsResponse.Add(oMessage, "m:Items"), "t:Message");
                    AddItemId(oMessageXml, oItem);

                    if (bBcc && oItem.Bcc.Count > 0)
                    {
                        XmlElement oBcc = CEwsResponse.Add(oMessageXml, "t:BccRecipients");
                        foreach (KeyValuePair<string, string> recipient in oItem.Bcc)
                        {
                            XmlElement oMailboxXml = CEwsResponse.Add(oBcc, "t:Mailbox");
                            CEwsResponse.Add(oMailboxXml, "t:Name", recipient.Key);
                            CEwsResponse.Add(oMailboxXml, "t:EmailAddress", recipient.Value);
                            CEwsResponse.Add(oMailboxXml, "t:RoutingType", "SMTP");
                        }
                    }
                });
            }
        }

        private void UpdateItem(XmlElement oOperation, CMailbox oMailbox, CEwsResponse oResponse)
        {
            foreach (XmlElement oChange in SelectAll(oOperation, "m:ItemChanges/t:ItemChange"))
            {
                oResponse.Run(oMessage =>
                {
                    CStoredItem oItem = FindItem(oMailbox, Select(oChange, "t:ItemId").GetAttribute("Id"));

                    foreach (XmlElement oUpdate in SelectAll(oChange, "t:Updates/t:*"))
                    {
                        XmlElement oMimeField = Select(oUpdate, "t:FieldURI[@FieldURI='item:MimeContent']");
                        XmlElement oBccField = Select(oUpdate, "t:FieldURI[@FieldURI='message:BccRecipients']");
                        XmlElement oExtendedField = Select(oUpdate, "t:ExtendedFieldURI");

                        if (oUpdate.LocalName == "SetItemField" && oMimeField != null)
                        {
                            ApplyMime(oItem, Select(oUpdate, "t:Message/t:MimeContent").InnerText);
                        }
                        else if (oUpdate.LocalName == "SetItemField" && oExtendedField != null)
                        {
                            oItem.Properties[PropertyKey(oExtendedField)] = Select(oUpdate, "t:Message/t:ExtendedProperty/t:Value").InnerText;
                        }
                        else if (oUpdate.LocalName == "AppendToItemField" && oBccField != null)
                        {
                            foreach (XmlElement oRecipient in SelectAll(oUpdate, "t:Message/t:BccRecipients/t:Mailbox"))
                            {
                                XmlElement oName = Select(oRecipient, "t:Name");
                                string strAddress = Select(oRecipient, "t:EmailAddress").InnerText;
                                oItem.Bcc.Add(new KeyValuePair<string, string>(oName != null ? oName.InnerText : strAddress, strAddress));
                            }
                        }
                        else
                        {
                            throw new CEwsException("ErrorInvalidPropertySet", "The update " + oUpdate.LocalName + " of this field is not supported.");
                        }
                    }

                    Change(oItem);
                    AddItemId(CEwsResponse.Add(CEwsResponse.Add(oMessage, "m:Items"), "t:Message"), oItem);
                    CEwsResponse.Add(CEwsResponse.Add(oMessage, "m:ConflictResults"), "t:Count", "0");
                });
            }
        }

        private void CreateAttachment(XmlElement oOperation, CMailbox oMailbox, CEwsResponse oResponse)
        {
            string strParentId = Select(oOperation, "m:ParentItemId").GetAttribute("Id");

            foreach (XmlElement oAttachment in SelectAll(oOperation, "m:Attachments/t:FileAttachment"))
            {
                oResponse.Run(oMessage =>
                {
                    CStoredItem oItem = FindItem(oMailbox, strParentId);
                    oItem.Attachments.Add(new KeyValuePair<string, byte[]>(Select(oAttachment, "t:Name").InnerText,
                        Convert.FromBase64String(Select(oAttachment, "t:Content").InnerText)));
                    Change(oItem);

                    XmlElement oId = CEwsResponse.Add(CEwsResponse.Add(CEwsResponse.Add(oMessage, "m:Attachments"), "t:FileAttachment"), "t:AttachmentId");
                    oId.SetAttribute("Id", NewId());
                    oId.SetAttribute("RootItemId", oItem.ItemId);
                    oId.SetAttribute("RootItemChangeKey", oItem.ChangeKey);
                });
            }
        }

        private void SendItem(XmlElement oOperation, CMailbox oMailbox, CEwsResponse oResponse)
        {
            XmlElement oFolderId = Select(oOperation, "m:SavedItemFolderId/t:DistinguishedFolderId");

            foreach (XmlElement oItemId in SelectAll(oOperation, "m:ItemIds/t:ItemId"))
            {
                oResponse.Run(oMessage =>
                {
                    CStoredItem oItem = FindItem(oMailbox, oItemId.GetAttribute("Id"));
                    if (oItem.ChangeKey != oItemId.GetAttribute("ChangeKey"))
                    {
                        throw new CEwsException("ErrorStaleObject", "The change key passed in the request does not match the current change key for the item.");
                    }
                    string strFolder = CheckFolder(oMailbox, oFolderId != null ? oFolderId.GetAttribute("Id") : "sentitems");

                    if (!oItem.Properties.ContainsKey(MessageIdKey))
                    {
                        oItem.Properties[MessageIdKey] = "<" + Guid.NewGuid().ToString("N") + "@" + oMailbox.Address.Split('@').Last() + ">";
                    }
                    if (oItem.From == null)
                    {
                        oItem.From = oMailbox.Address;
                    }
                    if (oOperation.GetAttribute("SaveItemToFolder") == "true")
                    {
                        oItem.Folder = strFolder;
                        Change(oItem);
                    }
                    else
                    {
                        oMailbox.Items.Remove(oItem);
                    }

                    foreach (string strTo in oItem.To)
                    {
                        CStoredItem oCopy = oItem.CopyTo(NewId(), "inbox");
                        Change(oCopy);
                        GetMailbox(strTo).Items.Add(oCopy);
                    }

                    m_Log.WriteLine("Sent From: {0} To: {1} Subject: {2}", oItem.From, string.Join(", ", oItem.To), oItem.Subject);
                    foreach (KeyValuePair<string, byte[]> attachment in oItem.Attachments)
                    {
                        m_Log.WriteLine("  Attachment: {0} ({1} bytes)", attachment.Key, attachment.Value.Length);
                    }
                });
            }
        }

        /// <summary>
        /// Takes Subject, From and Message-ID from the headers of base64 MIME content, and the body after them.
        /// </summary>
        private static void ApplyMime(CStoredItem oItem, string strBase64)
        {
            oItem.MimeContent = Convert.FromBase64String(strBase64);
            string strMime = Encoding.UTF8.GetString(oItem.MimeContent).Replace("\r\n", "\n");
            int iEnd = strMime.IndexOf("\n\n");
            oItem.Body = iEnd < 0 ? "" : strMime.Substring(iEnd + 2);

            // a header line that starts with white space goes on with the one before
            string strHeaders = Regex.Replace(iEnd < 0 ? strMime : strMime.Substring(0, iEnd), @"\n[ \t]+", " ");
            foreach (string strLine in strHeaders.Split('\n'))
            {
                int iColon = strLine.IndexOf(':');
                string strName = iColon < 0 ? "" : strLine.Substring(0, iColon).Trim().ToLower();
                string strValue = iColon < 0 ? "" : strLine.Substring(iColon + 1).Trim();
                if (strName == "subject")
                {
                    oItem.Subject = strValue;
                }
                else if (strName == "from")
                {
                    oItem.From = strValue;
                }
                else if (strName == "message-id")
                {
                    oItem.Properties[MessageIdKey] = strValue;
                }
            }
        }

        /// <summary>
        /// Key of an extended property: its tag, or its property set and name.
        /// </summary>
        private static string PropertyKey(XmlElement oFieldUri)
        {
            string strTag = oFieldUri.GetAttribute("PropertyTag");
            if (strTag.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            {
                return "tag:" + Convert.ToInt32(strTag.Substring(2), 16);
            }
            if (strTag.Length > 0)
            {
                return "tag:" + Int32.Parse(strTag);
            }
            return "name:" + new Guid(oFieldUri.GetAttribute("PropertySetId")) + ":" + oFieldUri.GetAttribute("PropertyName");
        }

        private static string CheckFolder(CMailbox oMailbox, string strFolder)
        {
            if (!oMailbox.Folders.Contains(strFolder))
            {
                throw new CEwsException("ErrorFolderNotFound", "The specified folder could not be found in the store.");
            }
            return strFolder;
        }

        private static CStoredItem FindItem(CMailbox oMailbox, string strItemId)
        {
            CStoredItem oItem = oMailbox.Items.FirstOrDefault(oStored => oStored.ItemId == strItemId);
            if (oItem == null)
            {
                throw new CEwsException("ErrorItemNotFound", "The specified object was not found in the store.");
            }
            return oItem;
        }

        private static string NewId()
        {
            return Convert.ToBase64String(Guid.NewGuid().ToByteArray());
        }

        /// <summary>
        /// Gives the item a new change key.
        /// </summary>
        private void Change(CStoredItem oItem)
        {
            oItem.ChangeKey = Convert.ToBase64String(BitConverter.GetBytes(++m_iChanges));
        }

        private static void AddItemId(XmlElement oParent, CStoredItem oItem)
        {
            XmlElement oId = CEwsResponse.Add(oParent, "t:ItemId");
            oId.SetAttribute("Id", oItem.ItemId);
            oId.SetAttribute("ChangeKey", oItem.ChangeKey);
        }

        private XmlElement Select(XmlNode oNode, string strXPath)
        {
            return oNode.SelectSingleNode(strXPath, m_Ns) as XmlElement;
        }

        private List<XmlElement> SelectAll(XmlNode oNode, string strXPath)
        {
            return oNode.SelectNodes(strXPath, m_Ns).Cast<XmlElement>().ToList();
        }

        /// <summary>
        /// A SOAP envelope with one response message per request item.
        /// </summary>
        private class CEwsResponse
        {
            public XmlDocument Document { get; private set; }

            private string m_strOperation;
            private XmlElement m_Messages;

            public CEwsResponse(string strOperation)
            {
                m_strOperation = strOperation;
                Document = NewEnvelope();
                XmlElement oOperation = Add(Document.DocumentElement.LastChild, "m:" + strOperation + "Response");
                m_Messages = Add(oOperation, "m:ResponseMessages");
            }

            /// <summary>
            /// Adds a NoError response message and fills it; a CEwsException turns it into an error message.
            /// </summary>
            public void Run(Action<XmlElement> fill)
            {
                XmlElement oMessage = Add(m_Messages, "m:" + m_strOperation + "ResponseMessage");
                oMessage.SetAttribute("ResponseClass", "Success");
                Add(oMessage, "m:ResponseCode", "NoError");
                try
                {
                    fill(oMessage);
                }
                catch (CEwsException e)
                {
                    oMessage.RemoveAll();
                    oMessage.SetAttribute("ResponseClass", "Error");
                    Add(oMessage, "m:MessageText", e.Message);
                    Add(oMessage, "m:ResponseCode", e.Code);
                    Add(oMessage, "m:DescriptiveLinkKey", "0");
                }
            }

            /// <summary>
            /// An empty SOAP envelope with its body.
            /// </summary>
            public static XmlDocument NewEnvelope()
            {
                XmlDocument oDocument = new XmlDocument();
                oDocument.AppendChild(oDocument.CreateXmlDeclaration("1.0", "utf-8", null));
                XmlElement oEnvelope = Add(oDocument, "s:Envelope");
                oEnvelope.SetAttribute("xmlns:m", MESSAGES_NS);
                oEnvelope.SetAttribute("xmlns:t", TYPES_NS);
                Add(oEnvelope, "s:Body");
                return oDocument;
            }

            /// <summary>
            /// Appends an element named with the prefix s, m or t.
            /// </summary>
            public static XmlElement Add(XmlNode oParent, string strName, string strText = null)
            {
                string strPrefix = strName.Substring(0, strName.IndexOf(':'));
                return CExchangeServer.Add(oParent, strName, strPrefix == "s" ? SOAP_NS : strPrefix == "m" ? MESSAGES_NS : TYPES_NS, strText);
            }
        }

        /// <summary>
        /// A SOAP fault for a request that can't be read.
        /// </summary>
        private static string Fault(string strMessage)
        {
            XmlDocument oDocument = CEwsResponse.NewEnvelope();
            XmlElement oFault = CEwsResponse.Add(oDocument.DocumentElement.LastChild, "s:Fault");
            oFault.AppendChild(oDocument.CreateElement("faultcode")).InnerText = "s:Client";
            oFault.AppendChild(oDocument.CreateElement("faultstring")).InnerText = strMessage;
            return oDocument.OuterXml;
        }

        #endregion

        #region Autodiscover

        /// <summary>
        /// Settings of an address's mailbox: the user, and this server's EWS address as the client reached it.
        /// </summary>
        private string Autodiscover(XmlDocument oRequest, Uri url)
        {
            XmlElement oAddress = Select(oRequest, "/a:Autodiscover/a:Request/a:EMailAddress");
            if (oAddress == null)
            {
                throw new Exception("The request is not an Autodiscover request.");
            }
            string strAddress = oAddress.InnerText.Trim();
            int iAt = strAddress.IndexOf('@');
            m_Log.WriteLine("Autodiscover address={0}", strAddress);

            XmlDocument oDocument = new XmlDocument();
            oDocument.AppendChild(oDocument.CreateXmlDeclaration("1.0", "utf-8", null));
            XmlElement oRoot = (XmlElement)oDocument.AppendChild(oDocument.CreateElement("Autodiscover", AUTODISCOVER_NS));

            if (iAt <= 0)
            {
                XmlElement oError = Add(Add(oRoot, "Response", AUTODISCOVER_NS), "Error", AUTODISCOVER_NS);
                oError.SetAttribute("Time", DateTime.Now.ToString("HH:mm:ss.fffffff"));
                oError.SetAttribute("Id", ((uint)strAddress.GetHashCode()).ToString());
                Add(oError, "ErrorCode", AUTODISCOVER_NS, "500");
                Add(oError, "Message", AUTODISCOVER_NS, "The e-mail address cannot be found.");
                Add(oError, "DebugData", AUTODISCOVER_NS, "");
                return oDocument.OuterXml;
            }

            string strUser = strAddress.Substring(0, iAt);
            string strServerAddress = url.GetLeftPart(UriPartial.Authority);
            XmlElement oResponse = Add(oRoot, "Response", AUTODISCOVER_OUTLOOK_NS);

            XmlElement oUser = Add(oResponse, "User", AUTODISCOVER_OUTLOOK_NS);
            Add(oUser, "DisplayName", AUTODISCOVER_OUTLOOK_NS, strUser);
            Add(oUser, "LegacyDN", AUTODISCOVER_OUTLOOK_NS, "/o=" + strAddress.Substring(iAt + 1)
                + "/ou=Exchange Administrative Group (FYDIBOHF23SPDLT)/cn=Recipients/cn=" + strUser);
            Add(oUser, "DeploymentId", AUTODISCOVER_OUTLOOK_NS,
                new Guid(MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(strServerAddress))).ToString());

            XmlElement oAccount = Add(oResponse, "Account", AUTODISCOVER_OUTLOOK_NS);
            Add(oAccount, "AccountType", AUTODISCOVER_OUTLOOK_NS, "email");
            Add(oAccount, "Action", AUTODISCOVER_OUTLOOK_NS, "settings");
            XmlElement oProtocol = Add(oAccount, "Protocol", AUTODISCOVER_OUTLOOK_NS);
            Add(oProtocol, "Type", AUTODISCOVER_OUTLOOK_NS, "EXCH");
            Add(oProtocol, "Server", AUTODISCOVER_OUTLOOK_NS, url.Host);
            Add(oProtocol, "EwsUrl", AUTODISCOVER_OUTLOOK_NS, strServerAddress + "/ews/exchange.asmx");

            return oDocument.OuterXml;
        }

        /// <summary>
        /// Appends an element of a namespace, with its text if any.
        /// </summary>
        private static XmlElement Add(XmlNode oParent, string strName, string strNamespace, string strText = null)
        {
            XmlDocument oDocument = oParent as XmlDocument ?? oParent.OwnerDocument;
            XmlElement oElement = oDocument.CreateElement(strName, strNamespace);
            if (strText != null)
            {
                oElement.InnerText = strText;
            }
            oParent.AppendChild(oElement);
            return oElement;
        }

        #endregion
    }
}
