using CalmeZa.Shared.Database.SubiektModels;

namespace CalmeZa.Shared.Interfaces;

/// <summary>
/// Access to products held in the ERP system.
/// </summary>
public interface IErpStockAPI
{
	public Task<byte[]> GetProductImage(long productId);
	/// <summary>
	/// Pobiera informacje o produktach z ERP
	/// </summary>
	/// <param name="byEan">true - klucze EAN, false - klucze AF</param>
	/// <returns>Słownik SubiektProduct</returns>
	public Task<Dictionary<string, SubiektProduct>> GetProductsInfo(bool byEan, bool byAF);

	/// <summary>
	/// Aktualizuje nazwę produktu o podanym identyfikatorze TW w systemie ERP.
	/// </summary>
	/// <param name="twId">Identyfikator produktu TW</param>
	/// <param name="name">Nowa nazwa produktu</param>
	public Task UpdateProductName(long twId, string name);

	/// <summary>
	/// Aktualizuje cenę produktu na danym poziomie cenowym w systemie ERP.
	/// </summary>
	/// <param name="twId">Identyfikator produktu TW</param>
	/// <param name="priceNet">Cena netto</param>
	/// <param name="priceGross">Cena brutto</param>
	/// <param name="priceLevel">Poziom cenowy (1 = detal, 2 = hurt)</param>
	public Task UpdateProductPriceLevel(long twId, decimal priceNet, decimal priceGross, int priceLevel)
		=> Task.CompletedTask; // domyślna implementacja pusta

	/// <summary>
	/// Pobiera lekki zestaw kluczy istniejących produktów (EAN lub AF) bez pełnych danych stanu.
	/// </summary>
	public Task<HashSet<string>> GetExistingProductKeys(bool byEan, bool byAF)
		=> Task.FromResult(new HashSet<string>(StringComparer.OrdinalIgnoreCase)); // domyślna implementacja pusta
}
