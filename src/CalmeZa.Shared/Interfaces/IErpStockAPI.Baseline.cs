using CalmeZa.Shared.Database.SubiektModels;

namespace CalmeZa.Shared.Interfaces
{
    /// <summary>
    /// UpdateProductPriceLevel and GetExistingProductKeys have default bodies, so implementers may
    /// omit them; the default key set is empty and compares keys case-insensitively.
    /// </summary>
    public interface IErpStockAPI
    {
        /// <summary>
        /// Pobiera obraz produktu jako tablicę bajtów.
        /// </summary>
        Task<byte[]?> GetProductImage(long productId);

        Task<Dictionary<string, SubiektProduct>> GetProductsInfo(bool byEan, bool byAF);

        /// <summary>
        /// Aktualizuje nazwę towaru w ERP.
        /// </summary>
        Task UpdateProductName(long twId, string name);

        /// <summary>
        /// Ustawia cenę sprzedaży towaru (netto i brutto) na wskazanym poziomie cenowym.
        /// </summary>
        Task UpdateProductPriceLevel(long twId, decimal priceNet, decimal priceGross, int priceLevel)
            => Task.CompletedTask;

        /// <summary>
        /// Zbiór identyfikatorów (EAN lub AF) produktów już istniejących w ERP.
        /// </summary>
        Task<HashSet<string>> GetExistingProductKeys(bool byEan, bool byAF)
            => Task.FromResult(new HashSet<string>(StringComparer.OrdinalIgnoreCase));
    }
}
