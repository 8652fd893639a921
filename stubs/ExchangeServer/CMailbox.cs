// Part of the Exchange stand-in (see Program.cs): a mailbox and its items, kept in memory.
using System;
using System.Collections.Generic;
using System.Linq;
using PRINELOR;

namespace ExchangeServer
{
    /// <summary>
    /// A mailbox with the distinguished folders of WellKnownFolders.
    /// </summary>
    public class CMailbox
    {
        /// <summary>
        /// SMTP address of the mailbox.
        /// </summary>
        public string Address { get; private set; }

        /// <summary>
        /// Names of the folders (distinguished folder ids).
        /// </summary>
        public List<string> Folders { get; private set; }

        /// <summary>
        /// Items of all folders.
        /// </summary>
        public List<CStoredItem> Items { get; private set; }

        public CMailbox(string strAddress)
        {
            Address = strAddress;
            Folders = Enum.GetNames(typeof(WellKnownFolders)).Select(strName => strName.ToLower()).ToList();
            Items = new List<CStoredItem>();
        }

        /// <summary>
        /// Items of one folder.
        /// </summary>
        public List<CStoredItem> InFolder(string strFolder)
        {
            return Items.Where(oItem => oItem.Folder == strFolder).ToList();
        }
    }

    /// <summary>
    /// A message stored in a mailbox.
    /// </summary>
    public class CStoredItem
    {
        public string ItemId { get; set; }
        public string ChangeKey { get; set; }
        public string Folder { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
        public string From { get; set; }
        public byte[] MimeContent { get; set; }
        public List<string> To { get; private set; }

        /// <summary>
        /// Bcc recipients: name and address.
        /// </summary>
        public List<KeyValuePair<string, string>> Bcc { get; private set; }

        /// <summary>
        /// File attachments: name and content.
        /// </summary>
        public List<KeyValuePair<string, byte[]>> Attachments { get; private set; }

        /// <summary>
        /// Extended property values by the key of CExchangeServer.PropertyKey.
        /// </summary>
        public Dictionary<string, string> Properties { get; private set; }

        public CStoredItem(string strItemId, string strFolder)
        {
            ItemId = strItemId;
            Folder = strFolder;
            To = new List<string>();
            Bcc = new List<KeyValuePair<string, string>>();
            Attachments = new List<KeyValuePair<string, byte[]>>();
            Properties = new Dictionary<string, string>();
        }

        /// <summary>
        /// A copy of the message under another id, in another folder.
        /// </summary>
        public CStoredItem CopyTo(string strItemId, string strFolder)
        {
            CStoredItem oCopy = (CStoredItem)MemberwiseClone();
            oCopy.ItemId = strItemId;
            oCopy.Folder = strFolder;
            oCopy.To = new List<string>(To);
            oCopy.Bcc = new List<KeyValuePair<string, string>>(Bcc);
            oCopy.Attachments = new List<KeyValuePair<string, byte[]>>(Attachments);
            oCopy.Properties = new Dictionary<string, string>(Properties);
            return oCopy;
        }
    }
}
