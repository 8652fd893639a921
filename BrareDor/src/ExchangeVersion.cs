namespace PRINELOR
{
    /// <summary>
    /// Enumerated type for different versions of Exchange server we can connect to.
    /// </summary>
    public enum ExchangeVersion
    {
        /// <summary>
        /// Exchange Server 2007 SP1.
        /// </summary>
        Exchange2007_SP1,

        /// <summary>
        /// Exchange Server 2010.
        /// </summary>
        Exchange2010
    };
}
