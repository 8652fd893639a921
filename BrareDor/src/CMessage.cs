using System.Collections.Generic;

namespace PRINELOR
{
    /// <summary>
    /// Message defines the (important) properties of an email message.
    /// </summary>
    public class CMessage
    {
        /// <summary>
        /// Defines item id and change key of the message.
        /// </summary>
        public CItem Item { get; set; }

        /// <summary>
        /// User defined properties.
        /// </summary>
        private List<CExtendedProperty> m_ExtendedProperties = new List<CExtendedProperty>();

        public List<CExtendedProperty> ExtendedProperties
        {
            get
            {
                return m_ExtendedProperties;
            }
            // Replacing the list detaches anyone still holding the old one, and null is stored as
            // given.
            set
            {
                m_ExtendedProperties = value;
            }
        }

        /// <summary>
        /// Default constructor. Initializes the item and user defined properties.
        /// </summary>
        public CMessage()
        {
            Item = null;
            // The list starts empty so properties can be added at once without a null check.
            ExtendedProperties = new List<CExtendedProperty>();
        }

        /// <summary>
        /// Parameterized constructor. Initializes item and user defined properties.
        /// </summary>
        /// <param name="item">Defines the message item id and change key.</param>
        public CMessage(CItem item)
        {
            Item = item;
            ExtendedProperties = new List<CExtendedProperty>();
        }

        public CMessage(CItem item, List<CExtendedProperty> Properties)
        {
            Item = item;
            // The caller's list is kept by reference, not copied, so later changes on either side
            // are shared; a null argument leaves ExtendedProperties null.
            ExtendedProperties = Properties;
        }
    }
}
