using System.Threading.Tasks;

namespace CalmeZa.Shared.Interfaces
{
    /// <summary>
    /// Dostęp do głównego zdjęcia towaru (GlownyObrazek) w Nexo.
    /// </summary>
    public interface INexoImageProvider
    {
        /// <summary>
        /// Returns the raw bytes of the main picture. One lookup goes by numeric product id, the
        /// other by SKU.
        /// </summary>
        Task<byte[]> GetMainImageAsync(long productId);
        Task<byte[]> GetMainImageBySkuAsync(string sku);
    }
}
