using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using ExchangeServer;
using PRINELOR;
using Xunit;

namespace BrareDorTests
{
    /// <summary>
    /// BrareDor's EWS jobs against the Exchange stand-in.
    /// </summary>
    public class ExchangeTests : StandIn
    {
        private static string Mime(string strMessageId, string strSubject)
        {
            return Convert.ToBase64String(Encoding.ASCII.GetBytes(
                "From: alice@example.com\r\nMessage-ID: " + strMessageId + "\r\nSubject: " + strSubject + "\r\n\r\nHello\r\n"));
        }

        [Fact]
        public void InitializeReachesLocalhostAndCreateItemSavesIntoDrafts()
        {
            CItem item = Connect().CreateItem();

            Assert.Equal(item.ItemId, Assert.Single(Folder(ACCOUNT, "drafts")).ItemId);
        }

        [Fact]
        public void CreateItemSavesIntoNamedFolder()
        {
            CItem item = Connect().CreateItem(WellKnownFolders.Inbox);

            Assert.Equal(item.ItemId, Assert.Single(Folder(ACCOUNT, "inbox")).ItemId);
            Assert.Empty(Folder(ACCOUNT, "drafts"));
        }

        [Fact]
        public void CreateItemFromMimeIsFoundByMessageId()
        {
            BrareDor proxy = Connect();
            CItem item = proxy.CreateItem(WellKnownFolders.Inbox, Mime("<one@example.com>", "Hello"));
            CItem other = proxy.CreateItem(WellKnownFolders.Inbox, Mime("<two&2@example.com>", "Other"));

            List<CMessage> found = proxy.GetItemsByPropertyValue(WellKnownFolders.Inbox, null, "<one@example.com>", EnumMessageSearchProperty.MessageId);

            Assert.Equal(item.ItemId, Assert.Single(found).Item.ItemId);
            found = proxy.GetItemsByPropertyValue(WellKnownFolders.Inbox, null, "<two&2@example.com>", EnumMessageSearchProperty.MessageId);
            Assert.Equal(other.ItemId, Assert.Single(found).Item.ItemId);
            Assert.Empty(proxy.GetItemsByPropertyValue(WellKnownFolders.Drafts, null, "<one@example.com>", EnumMessageSearchProperty.MessageId));
        }

        [Fact]
        public void CreateItemWithPropertiesIsFoundBySearchKeyWithThem()
        {
            BrareDor proxy = Connect();
            Guid setId = Guid.NewGuid();
            CItem item = proxy.CreateItem(WellKnownFolders.Inbox, Mime("<three@example.com>", "Hello"),
                new List<CExtendedProperty>() { new CExtendedProperty(setId, "Campaign", "String", "spring") });
            string strSearchKey = Assert.Single(Folder(ACCOUNT, "inbox")).Properties[CExchangeServer.SearchKey];

            List<CMessage> found = proxy.GetItemsByPropertyValue(WellKnownFolders.Inbox,
                new List<CExtendedProperty>() { new CExtendedProperty(setId, "Campaign", "String", null) },
                strSearchKey, EnumMessageSearchProperty.SearchKey);

            CMessage message = Assert.Single(found);
            Assert.Equal(item.ItemId, message.Item.ItemId);
            CExtendedProperty property = Assert.Single(message.ExtendedProperties);
            Assert.Equal(setId, property.PropertySetId);
            Assert.Equal("Campaign", property.PropertyName);
            Assert.Equal("spring", property.PropertyValue);
        }

        [Fact]
        public void UpdateItemReplacesMimeAndProperties()
        {
            BrareDor proxy = Connect();
            Guid setId = Guid.NewGuid();
            CItem item = proxy.CreateItem(WellKnownFolders.Inbox, Mime("<old@example.com>", "Old"),
                new List<CExtendedProperty>() { new CExtendedProperty(setId, "State", "String", "new") });

            CMessage updated = proxy.UpdateItem(item, Mime("<new@example.com>", "New"),
                new List<CExtendedProperty>() { new CExtendedProperty(setId, "State", "String", "done") });

            Assert.Equal(item.ItemId, updated.Item.ItemId);
            Assert.NotEqual(item.ChangeKey, updated.Item.ChangeKey);
            Assert.Empty(proxy.GetItemsByPropertyValue(WellKnownFolders.Inbox, null, "<old@example.com>", EnumMessageSearchProperty.MessageId));
            CMessage found = Assert.Single(proxy.GetItemsByPropertyValue(WellKnownFolders.Inbox,
                new List<CExtendedProperty>() { new CExtendedProperty(setId, "State", "String", null) },
                "<new@example.com>", EnumMessageSearchProperty.MessageId));
            Assert.Equal("done", Assert.Single(found.ExtendedProperties).PropertyValue);
        }

        [Fact]
        public void UpdateBccFieldAppendsRecipientsThatGetItemDataReads()
        {
            BrareDor proxy = Connect();
            CItem item = proxy.CreateItem();
            CAddressesData bcc = new CAddressesData();
            bcc.AddressesList.Add(new CAddressData("", "", "", "audit@example.com"));
            bcc.AddressesList.Add(new CAddressData("", "", "", "archive@example.com"));

            CMessage updated = proxy.UpdateBccField(item, bcc);
            CAddressesData read = proxy.GetItemData(updated.Item);

            Assert.Equal(new[] { "audit@example.com", "archive@example.com" }, read.AddressesList.Select(a => a.BccAddress));
        }

        [Fact]
        public void SentMessageWithAttachmentLandsInSentItemsAndRecipientInbox()
        {
            string strFile = Path.GetTempFileName();
            File.WriteAllText(strFile, "log lines");

            Assert.True(Connect().SentMessage("bob@example.com", "Fish & chips", "<p>All &amp; done</p>", new List<string>() { strFile }));

            Assert.Empty(Folder(ACCOUNT, "drafts"));
            Assert.Equal("Fish & chips", Assert.Single(Folder(ACCOUNT, "sentitems")).Subject);
            CStoredItem received = Assert.Single(Folder("bob@example.com", "inbox"));
            Assert.Equal("<p>All &amp; done</p>", received.Body);
            Assert.Equal(ACCOUNT, received.From);
            KeyValuePair<string, byte[]> attachment = Assert.Single(received.Attachments);
            Assert.Equal(Path.GetFileName(strFile), attachment.Key);
            Assert.Equal("log lines", Encoding.UTF8.GetString(attachment.Value));
        }

        [Fact]
        public void SentMessageWithFromSendsAsThatAddress()
        {
            Assert.True(Connect().SentMessage("bob@example.com", "alice@example.com", "Report", "All done", null));

            CStoredItem received = Assert.Single(Folder("bob@example.com", "inbox"));
            Assert.Equal("alice@example.com", received.From);
            Assert.Empty(received.Attachments);
        }

        [Fact]
        public void ImpersonateAsKeepsItemsInTheOtherMailbox()
        {
            BrareDor boss = Connect();
            boss.ImpersonateAs = "boss@example.com";
            CItem item = boss.CreateItem(WellKnownFolders.Inbox, Mime("<boss@example.com>", "Private"));

            Assert.Equal(item.ItemId, Assert.Single(Folder("boss@example.com", "inbox")).ItemId);
            Assert.Empty(Folder(ACCOUNT, "inbox"));
            Assert.Empty(Connect().GetItemsByPropertyValue(WellKnownFolders.Inbox, null, "<boss@example.com>", EnumMessageSearchProperty.MessageId));
        }

        [Fact]
        public void UnknownItemIsNotFound()
        {
            BrareDor proxy = Connect();
            CItem unknown = new CItem("AAAA", "AAAA");

            Assert.Empty(proxy.GetItemData(unknown).AddressesList);
            Exception e = Assert.ThrowsAny<Exception>(() => proxy.UpdateItem(unknown, Mime("<x@example.com>", "X"), null));
            Assert.Contains("ErrorItemNotFound", e.Message);
        }

        [Fact]
        public void UpdateBccFieldWithoutBccAddressReturnsNull()
        {
            BrareDor proxy = Connect();
            CItem item = proxy.CreateItem();
            CAddressesData noAddress = new CAddressesData();
            noAddress.AddressesList.Add(new CAddressData("Alice", "alice@example.com", "", ""));

            Assert.Null(proxy.UpdateBccField(item, new CAddressesData()));
            Assert.Null(proxy.UpdateBccField(item, noAddress));
            Assert.Equal(item.ChangeKey, Assert.Single(Folder(ACCOUNT, "drafts")).ChangeKey);
        }

        [Fact]
        public void HttpErrorReachesTheLogFile()
        {
            CRecordingLog log = new CRecordingLog();
            BrareDor proxy = new BrareDor(log);
            proxy.SetLocalhostEwsUrl(m_strPrefix + "ews/missing.asmx");

            Exception e = Assert.ThrowsAny<Exception>(() => proxy.GetLocalhostEwsUrl());

            Assert.Contains("faultstring", e.Message);
            Assert.Contains(log.Lines, line => line.StartsWith("MakeRawSoapRequest(); Exc: "));
            Assert.Contains(log.Lines, line => line.StartsWith("MakeRawSoapRequest(); Response: ") && line.Contains("faultstring"));
        }
    }
}
