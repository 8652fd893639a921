using System;
using System.Collections.Generic;

namespace PRINELOR
{
    public class CAddressData
    {
        /// <summary>
        /// From Name
        /// </summary>
        private string strFromName = "";
        /// <summary>
        /// From Address
        /// </summary>
        private string strFromAddress = "";
        /// <summary>
        /// Bcc Name
        /// </summary>
        private string strBccName = "";
        /// <summary>
        /// Bcc Address
        /// </summary>
        private string strBccAddress = "";

        /// <summary>
        /// Constructor
        /// </summary>
        public CAddressData()
        {
        }
        public CAddressData(string fromName, string fromAddress, string bccName, string bccAddress)
        {
            strFromName = fromName;
            strFromAddress = fromAddress;
            strBccName = bccName;
            strBccAddress = bccAddress;
        }

        /// <summary>
        /// From Name
        /// </summary>
        public string FromName
        {
            get { return strFromName; }
            set { strFromName = value; }
        }
        /// <summary>
        /// From Address
        /// </summary>
        public string FromAddress
        {
            get { return strFromAddress; }
            set { strFromAddress = value; }
        }
        /// <summary>
        /// Bcc Address
        /// </summary>
        public string BccAddress
        {
            get { return strBccAddress; }
            set { strBccAddress = value; }
        }
        /// <summary>
        /// Bcc Name
        /// </summary>
        public string BccName
        {
            get { return strBccName; }
            set { strBccName = value; }
        }

    }


    /// <summary>
    /// Class to store learned email addresses (From and Bcc)
    /// </summary>
    public class CAddressesData
    {
        private DateTime m_createDateTime = new DateTime();
        private List<CAddressData> m_addressesList = new List<CAddressData>();

        public CAddressesData()
        {
        }

        /// <summary>
        /// Create Date and Time
        /// </summary>
        public DateTime CreateDateTime
        {
            get { return m_createDateTime; }
            set { m_createDateTime = value; }
        }

        /// <summary>
        /// List of Addresses
        /// </summary>
        public List<CAddressData> AddressesList
        {
            get { return m_addressesList; }
            set { m_addressesList = value; }
        }
    }
}
