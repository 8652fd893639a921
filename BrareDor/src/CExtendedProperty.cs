using System;

namespace PRINELOR
{
    /// <summary>
    /// This class abstracts an Exchange extended mail item property.
    /// </summary>
    public class CExtendedProperty
    {
        /// <summary>
        /// Unique identifier of the property set to which the named
        /// property belongs.
        /// </summary>
        private Guid m_PropertySetId;
        
        /// <summary>
        /// Name of the property.
        /// </summary>
        private String m_PropertyName;
        
        /// <summary>
        /// Type of the property data.
        /// </summary>
        private String m_PropertyType;
        
        /// <summary>
        /// Value of the property.
        /// </summary>
        private String m_Value;
        
        /// <summary>
        /// Unique identifier of the property set to which the named
        /// property belongs.
        /// </summary>
        public Guid PropertySetId
        {
            get
            {
                return m_PropertySetId;
            }
            // Setters store any value without checks.
            set
            {
                m_PropertySetId = value;
            }
        }
        
        /// <summary>
        /// Name of the property.
        /// </summary>
        public String PropertyName
        {
            get
            {
                return m_PropertyName;
            }
            set
            {
                m_PropertyName = value;
            }
        }
        
        /// <summary>
        /// Type of the property data.
        /// </summary>
        public String PropertyType
        {
            get
            {
                return m_PropertyType;
            }
            set
            {
                m_PropertyType = value;
            }
        }
        
        /// <summary>
        /// Value of the property.
        /// </summary>
        public String PropertyValue
        {
            get
            {
                return m_Value;
            }
            // The value is always held as text, whatever PropertyType says; this class does no
            // conversion to or from a typed value.
            set
            {
                m_Value = value;
            }
        }
        
        /// <summary>
        /// Default constructor.
        /// </summary>
        public CExtendedProperty()
        {
            // Guid is a value type and cannot be null, so Guid.Empty marks a property with no
            // property set assigned yet.
            m_PropertySetId = Guid.Empty;
            // Name, type and value stay null until assigned, so readers must allow for null.
            m_PropertyName = null;
            m_PropertyType = null;
            m_Value = null;
        }
        
        /// <summary>
        /// Parameterized constructor; takes PropertySetId, PropertyName, PropertyType
        /// and PropertyValue.
        /// </summary>
        /// <param name="PropertySetId">
        /// Unique identifier of the property set to which the named
        /// property belongs.
        /// </param>
        /// <param name="PropertyName">
        /// Name of the property.
        /// </param>
        /// <param name="PropertyType">
        /// Type of the property data.
        /// </param>
        /// <param name="PropertyValue">
        /// Value of the property.
        /// </param>
        public CExtendedProperty(Guid PropertySetId, String PropertyName, String PropertyType, String PropertyValue)
        {
            // Arguments are stored as given with no checks, so null strings and Guid.Empty are
            // accepted here.
            this.m_PropertySetId = PropertySetId;
            this.m_PropertyName = PropertyName;
            this.m_PropertyType = PropertyType;
            this.m_Value = PropertyValue;
        }
    }
}
