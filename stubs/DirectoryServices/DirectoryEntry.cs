// Part of the Active Directory stand-in (see CDirectory.cs): entries and their search.
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;

namespace System.DirectoryServices
{
    /// <summary>
    /// An entry of the directory by its path, LDAP://RootDSE or LDAP://distinguished-name.
    /// </summary>
    public class DirectoryEntry : IDisposable
    {
        public string Path { get; private set; }

        public DirectoryEntry(string strPath)
        {
            Path = strPath;
        }

        /// <summary>
        /// Distinguished name of the entry.
        /// </summary>
        internal string Dn
        {
            get { return Path.StartsWith("LDAP://", StringComparison.OrdinalIgnoreCase) ? Path.Substring(7) : Path; }
        }

        public PropertyCollection Properties
        {
            get
            {
                Dictionary<string, List<string>> attributes;
                if (!CDirectory.Connect().Entries.TryGetValue(Dn, out attributes))
                {
                    throw new System.Runtime.InteropServices.COMException("There is no such object on the server.");
                }
                return new PropertyCollection(attributes);
            }
        }

        /// <summary>
        /// Nothing to release: the directory is read from its file on each call.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class PropertyCollection
    {
        private Dictionary<string, List<string>> m_Attributes;

        internal PropertyCollection(Dictionary<string, List<string>> attributes)
        {
            m_Attributes = attributes;
        }

        public PropertyValueCollection this[string strName]
        {
            get
            {
                List<string> values;
                return new PropertyValueCollection(m_Attributes.TryGetValue(strName, out values) ? values : new List<string>());
            }
        }
    }

    public class PropertyValueCollection
    {
        private List<string> m_Values;

        internal PropertyValueCollection(List<string> values)
        {
            m_Values = values;
        }

        /// <summary>
        /// Null without values, the value when there is one, else all the values.
        /// </summary>
        public object Value
        {
            get { return m_Values.Count == 0 ? null : m_Values.Count == 1 ? (object)m_Values[0] : m_Values.ToArray(); }
        }
    }

    /// <summary>
    /// Searches the entries under an entry (itself included) with an LDAP filter.
    /// </summary>
    public class DirectorySearcher : IDisposable
    {
        private DirectoryEntry m_SearchRoot;

        public string Filter { get; set; }

        public StringCollection PropertiesToLoad { get; private set; }

        public DirectorySearcher(DirectoryEntry searchRoot)
        {
            m_SearchRoot = searchRoot;
            Filter = "(objectClass=*)";
            PropertiesToLoad = new StringCollection();
        }

        public SearchResultCollection FindAll()
        {
            string strBase = m_SearchRoot.Dn;
            List<SearchResult> results = new List<SearchResult>();

            foreach (KeyValuePair<string, Dictionary<string, List<string>>> entry in CDirectory.Connect().Entries)
            {
                int iPos = 0;
                bool bUnder = entry.Key.Equals(strBase, StringComparison.OrdinalIgnoreCase)
                    || entry.Key.EndsWith("," + strBase, StringComparison.OrdinalIgnoreCase);
                if (bUnder && CDirectory.Match(Filter, ref iPos, entry.Value))
                {
                    Dictionary<string, List<string>> loaded = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
                    foreach (KeyValuePair<string, List<string>> attribute in entry.Value)
                    {
                        if (PropertiesToLoad.Count == 0 || PropertiesToLoad.Cast<string>().Contains(attribute.Key, StringComparer.OrdinalIgnoreCase))
                        {
                            loaded.Add(attribute.Key, attribute.Value);
                        }
                    }
                    results.Add(new SearchResult(loaded));
                }
            }
            return new SearchResultCollection(results);
        }

        /// <summary>
        /// Nothing to release: the directory is read from its file on each call.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class SearchResultCollection : IEnumerable, IDisposable
    {
        private List<SearchResult> m_Results;

        internal SearchResultCollection(List<SearchResult> results)
        {
            m_Results = results;
        }

        public int Count
        {
            get { return m_Results.Count; }
        }

        public IEnumerator GetEnumerator()
        {
            return m_Results.GetEnumerator();
        }

        /// <summary>
        /// Nothing to release: the directory is read from its file on each call.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class SearchResult
    {
        public ResultPropertyCollection Properties { get; private set; }

        internal SearchResult(Dictionary<string, List<string>> attributes)
        {
            Properties = new ResultPropertyCollection(attributes);
        }
    }

    public class ResultPropertyCollection
    {
        private Dictionary<string, List<string>> m_Attributes;

        internal ResultPropertyCollection(Dictionary<string, List<string>> attributes)
        {
            m_Attributes = attributes;
        }

        /// <summary>
        /// Values of an attribute; none for an attribute that the entry lacks or that was not loaded.
        /// </summary>
        public ResultPropertyValueCollection this[string strName]
        {
            get
            {
                List<string> values;
                return new ResultPropertyValueCollection(m_Attributes.TryGetValue(strName, out values) ? values : new List<string>());
            }
        }
    }

    public class ResultPropertyValueCollection : IEnumerable
    {
        private List<string> m_Values;

        internal ResultPropertyValueCollection(List<string> values)
        {
            m_Values = values;
        }

        public int Count
        {
            get { return m_Values.Count; }
        }

        public object this[int iIndex]
        {
            get { return m_Values[iIndex]; }
        }

        public bool Contains(object value)
        {
            return m_Values.Contains(value as string);
        }

        public IEnumerator GetEnumerator()
        {
            return m_Values.GetEnumerator();
        }
    }
}
