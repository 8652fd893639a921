// Stand-in for the computer's Active Directory domain, which can't be had here (and whose
// System.DirectoryServices.ActiveDirectory Mono doesn't implement). The directory is an XML
// file named by the environment variable ACTIVE_DIRECTORY_XML:
//
//   <directory site="Default-First-Site-Name" domain="corp.example.com">
//     <entry dn="RootDSE">
//       <configurationNamingContext>CN=Configuration,DC=corp,DC=example,DC=com</configurationNamingContext>
//     </entry>
//     <entry dn="CN=EX1,CN=Autodiscover,CN=Configuration,DC=corp,DC=example,DC=com">
//       <objectClass>serviceConnectionPoint</objectClass>
//       <keywords>77378F46-2C66-4aa9-A6A6-3E7A48B19596</keywords>
//       <keywords>Site=Default-First-Site-Name</keywords>
//       <serviceBindingInformation>http://localhost:8080/autodiscover/autodiscover.xml</serviceBindingInformation>
//     </entry>
//   </directory>
//
// With no such file the computer is in no domain.
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace System.DirectoryServices
{
    /// <summary>
    /// The directory read from the file that ACTIVE_DIRECTORY_XML names.
    /// </summary>
    internal class CDirectory
    {
        /// <summary>
        /// Site of this computer.
        /// </summary>
        public string Site { get; private set; }

        /// <summary>
        /// Domain of this computer.
        /// </summary>
        public string Domain { get; private set; }

        /// <summary>
        /// Attributes of each entry by its distinguished name; each attribute may have several values.
        /// </summary>
        public Dictionary<string, Dictionary<string, List<string>>> Entries { get; private set; }

        /// <summary>
        /// The directory, or null when the computer is in no domain.
        /// </summary>
        public static CDirectory Load()
        {
            string strPath = Environment.GetEnvironmentVariable("ACTIVE_DIRECTORY_XML");
            if (string.IsNullOrEmpty(strPath) || !File.Exists(strPath))
            {
                return null;
            }

            XmlDocument oXml = new XmlDocument();
            oXml.XmlResolver = null;
            oXml.Load(strPath);

            CDirectory oDirectory = new CDirectory();
            oDirectory.Site = oXml.DocumentElement.GetAttribute("site");
            oDirectory.Domain = oXml.DocumentElement.GetAttribute("domain");
            oDirectory.Entries = new Dictionary<string, Dictionary<string, List<string>>>(StringComparer.OrdinalIgnoreCase);

            foreach (XmlElement oEntry in oXml.DocumentElement.SelectNodes("entry"))
            {
                Dictionary<string, List<string>> attributes = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
                foreach (XmlElement oValue in oEntry.SelectNodes("*"))
                {
                    if (!attributes.ContainsKey(oValue.Name))
                    {
                        attributes.Add(oValue.Name, new List<string>());
                    }
                    attributes[oValue.Name].Add(oValue.InnerText);
                }
                oDirectory.Entries[oEntry.GetAttribute("dn")] = attributes;
            }
            return oDirectory;
        }

        /// <summary>
        /// The directory; throws as a computer off a domain does.
        /// </summary>
        public static CDirectory Connect()
        {
            CDirectory oDirectory = Load();
            if (oDirectory == null)
            {
                throw new System.Runtime.InteropServices.COMException("The specified domain either does not exist or could not be contacted.");
            }
            return oDirectory;
        }

        /// <summary>
        /// Reads one LDAP filter ("(a=b)", "(&amp;...)" or "(|...)") from position iPos and tells whether the attributes match it.
        /// </summary>
        public static bool Match(string strFilter, ref int iPos, Dictionary<string, List<string>> attributes)
        {
            bool bMatch;
            if (iPos >= strFilter.Length - 1 || strFilter[iPos] != '(')
            {
                throw new ArgumentException("The " + strFilter + " search filter is invalid.");
            }
            iPos++;

            char cOperator = strFilter[iPos];
            if (cOperator == '&' || cOperator == '|')
            {
                iPos++;
                bMatch = cOperator == '&';
                while (iPos < strFilter.Length && strFilter[iPos] == '(')
                {
                    bool bItem = Match(strFilter, ref iPos, attributes);
                    bMatch = cOperator == '&' ? bMatch && bItem : bMatch || bItem;
                }
            }
            else
            {
                int iEnd = strFilter.IndexOf(')', iPos);
                string[] parts = strFilter.Substring(iPos, Math.Max(iEnd - iPos, 0)).Split(new char[] { '=' }, 2);
                if (iEnd < 0 || parts.Length < 2)
                {
                    throw new ArgumentException("The " + strFilter + " search filter is invalid.");
                }

                List<string> values;
                bMatch = attributes.TryGetValue(parts[0].Trim(), out values)
                    && values.Exists(strValue => string.Equals(strValue, parts[1], StringComparison.OrdinalIgnoreCase));
                iPos = iEnd;
            }

            if (iPos >= strFilter.Length || strFilter[iPos] != ')')
            {
                throw new ArgumentException("The " + strFilter + " search filter is invalid.");
            }
            iPos++;
            return bMatch;
        }
    }
}
