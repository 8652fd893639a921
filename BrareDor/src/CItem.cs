namespace PRINELOR
{
    /// <summary>
    /// Represents data associated with an Item.
    /// </summary>
    public class CItem
    {
        /// <summary>
        /// Item identifier. Identifies item uniquely within the mail store.
        /// </summary>
        public string ItemId { get; set; }

        /// <summary>
        /// Item change key. Along with ItemId, this uniquely identifies the version of the item within the mail store
        /// (i.e. if item gets changed, unique ItemId stays the same, but the ChangeKey changes to indicate version change).
        /// </summary>
        public string ChangeKey { get; set; }

        /// <summary>
        /// Default constructor.
        /// </summary>
        public CItem()
        {

        }
        /// <summary>
        /// Parameterized constructor.
        /// </summary>
        /// <param name="itemid">Item identifier.</param>
        /// <param name="changeKey">Change key.</param>
        public CItem(string itemid, string changeKey)
        {
            // Both values are stored unchecked, so either may be null or empty; the default
            // constructor leaves both null.
            ItemId = itemid;
            ChangeKey = changeKey;
        }
    }
}
