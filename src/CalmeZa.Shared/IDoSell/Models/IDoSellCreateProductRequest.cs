using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace CalmeZa.Shared.IDoSell.Models
{
    /// <summary>
    /// Główne żądanie do API IDosell dla tworzenia produktów
    /// </summary>
    public class IDoSellCreateProductRequest
    {
        /// <summary>
        /// The API expects all product data inside a "params" object.
        /// </summary>
        [JsonPropertyName("params")]
        public IDoSellCreateProductRequestParams Params { get; set; }
    }

    /// <summary>
    /// Parametry żądania
    /// </summary>
    public class IDoSellCreateProductRequestParams
    {
        /// <summary>
        /// CreateProducts splits this list into batches of 100, so it may be of any length.
        /// </summary>
        [JsonPropertyName("products")]
        public List<IDoSellCreateProductRequestProduct> Products { get; set; }
    }

    /// <summary>
    /// Tłumaczenie nazwy produktu
    /// </summary>
    public class IDoSellCreateProductRequestProductNames
    {
        [JsonPropertyName("productNamesLangData")]
        public List<IDoSellCreateProductRequestProductNameLangData> ProductNamesLangData { get; set; }
    }

    /// <summary>
    /// One product name in a single language.
    /// </summary>
    public class IDoSellCreateProductRequestProductNameLangData
    {

        [JsonPropertyName("productName")]
        public string ProductName { get; set; }

        /// <summary>
        /// Wersja językowa tłumaczenia
        /// </summary>
        [JsonPropertyName("langId")]
        public string LangId { get; set; } = "pol";

    }
}
