// Part of the Active Directory stand-in (see CDirectory.cs): the computer's site and domain.
namespace System.DirectoryServices.ActiveDirectory
{
    /// <summary>
    /// The site of this computer in its domain.
    /// </summary>
    public class ActiveDirectorySite
    {
        public string Name { get; private set; }

        public Domain[] Domains { get; private set; }

        /// <summary>
        /// The site of this computer; throws ActiveDirectoryObjectNotFoundException off a domain.
        /// </summary>
        public static ActiveDirectorySite GetComputerSite()
        {
            CDirectory oDirectory = CDirectory.Load();
            if (oDirectory == null)
            {
                throw new ActiveDirectoryObjectNotFoundException("The computer is not in a domain.");
            }

            ActiveDirectorySite oSite = new ActiveDirectorySite();
            oSite.Name = oDirectory.Site;
            oSite.Domains = new Domain[] { new Domain(oDirectory.Domain) };
            return oSite;
        }
    }

    public class Domain
    {
        public string Name { get; private set; }

        public Domain(string strName)
        {
            Name = strName;
        }
    }

    public class ActiveDirectoryObjectNotFoundException : Exception
    {
        public ActiveDirectoryObjectNotFoundException(string strMessage)
            : base(strMessage)
        {
        }
    }

    public class ActiveDirectoryOperationException : Exception
    {
    }

    public class ActiveDirectoryServerDownException : Exception
    {
    }
}
