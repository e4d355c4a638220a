namespace CalmeZa.Shared.UserInfo
{
	/// <summary>
	/// OMS-status / document mapping: when an order reaches <see cref="StatusId"/>, a document
	/// of series <see cref="SeriesId"/> is created in the ERP.
	/// </summary>
	public class StatusWzRule
	{
		/// <summary>OMS status id that triggers the document.</summary>
		public long StatusId { get; set; }
		/// <summary>Document series created when the order reaches the status.</summary>
		public long SeriesId { get; set; }
		/// <summary>True for documents created without shipping.</summary>
		public bool SkipShipping { get; set; }
		/// <summary>Notes field id on the created document.</summary>
		public int NotesFieldId { get; set; }
		/// <summary>Customer (contractor) symbol for the created document.</summary>
		public string CustomerSymbol { get; set; } = "";
	}
}
