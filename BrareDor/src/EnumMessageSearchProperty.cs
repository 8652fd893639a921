namespace PRINELOR
{
    /// <summary>
    /// Enumerated type for searching properties.
    /// </summary>
    public enum EnumMessageSearchProperty
    {
        /// <summary>
        /// Search the trigger campaign specific string in the message mail header..
        /// </summary>
        SearchKey,

        /// <summary>
        /// Search for MessageId in the message mail header.
        /// </summary>
        MessageId
    };

}
