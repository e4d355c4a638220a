namespace CalmeZa.Shared.UserInfo
{
	/// <summary>
	/// One row of the stock adjustment settings: stocks with symbols from <see cref="From"/> to
	/// <see cref="To"/> get the quantity adjustment <see cref="Adjustment"/>.
	/// </summary>
	public class StockRangeAdjustment
	{
		/// <summary>Range start.</summary>
		public int From { get; set; }
		/// <summary>Range end.</summary>
		public int To { get; set; }
		/// <summary>Quantity adjustment for stocks in the range.</summary>
		public int Adjustment { get; set; }
	}
}
