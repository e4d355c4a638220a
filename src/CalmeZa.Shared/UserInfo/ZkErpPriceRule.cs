/*
 * Plain settings for one price rule; price level defaults to 1, the rest to zero or false.
 */
namespace CalmeZa.Shared.UserInfo;

public class ZkErpPriceRule
{
	public int PriceLevelId { get; set; } = 1;
	public long StatusId { get; set; }
	public decimal Markup { get; set; }
	public long StatusAfterId { get; set; }
	public bool SkipShipping { get; set; }
}
