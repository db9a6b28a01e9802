/*
 * Holds the fixed strings that drivers share: the maker shown for a device, the
 * separator between joined values, HTTP content types, and the markers a reply is tested for.
 */
namespace SOLNOTEC.BaseClass {
	public static class SOLNOTECStrings {
		public const string Manufacturer = "Rain Bird";
		public const string ValueSeparator = " | ";
		public const string TextPlainContentType = "text/plain";
		public const string JsonContentType = "application/json";
		/// <summary>
		/// A readable JSON body starts with it.
		/// </summary>
		public const string JsonValuePrefix = "{";
		/// <summary>
		/// The controller's negative acknowledgement starts with it.
		/// </summary>
		public const string ChecksumFailedToken = "00";
	}
}
