namespace PRINELOR
{
	/// <summary>
	/// MAPI Property Types.
	/// </summary>
	public enum MapiPropertyType
	{
		/// <summary>
		/// Binary type property.
		/// </summary>
		Binary,

		/// <summary>
		/// Boolean type property.
		/// </summary>
		Boolean,

		/// <summary>
		/// CLSID type property.
		/// </summary>
		CLSID,

		/// <summary>
		/// Currency type property.
		/// </summary>
		Currency,

		/// <summary>
		/// Double type property.
		/// </summary>
		Double,

		/// <summary>
		/// Float type property.
		/// </summary>
		Float,

		/// <summary>
		/// Integer type property.
		/// </summary>
		Integer,

		/// <summary>
		/// Long type property.
		/// </summary>
		Long,

		/// <summary>
		/// Null property.
		/// </summary>
		Null,

		/// <summary>
		/// Object type property.
		/// </summary>
		Object,

		/// <summary>
		/// Short type property.
		/// </summary>
		Short,

		/// <summary>
		/// String type property.
		/// </summary>
		String,

		/// <summary>
		/// SystemTime type property.
		/// </summary>
		SystemTime
	};
}
