namespace CalmeZa.Shared.UserInfo
{
	/// <summary>
	/// One row of the price-list mapping: a source-platform price list paired with the ERP
	/// price list it maps to. Both sides are kept as id + name.
	/// </summary>
	public class PriceListMappingItem
	{
		/// <summary>
		/// The source key is kept as text while the ERP side uses a numeric id, so source keys are
		/// matched as strings.
		/// </summary>
		public string SourceKey { get; set; } = string.Empty;
		/// <summary>Display name of the source list.</summary>
		public string SourceName { get; set; } = string.Empty;
		/// <summary>Target ERP price list id.</summary>
		public int ErpPriceListId { get; set; }
		/// <summary>Display name of the ERP price list.</summary>
		public string ErpPriceListName { get; set; } = string.Empty;
	}
}
