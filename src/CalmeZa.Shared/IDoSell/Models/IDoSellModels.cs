using System.Text.Json.Serialization;

namespace CalmeZa.Shared.IDoSell.Models
{
    // Obiekty REST IdoSell (api/admin/v7); nazwy JSON w JsonPropertyName.

    public class IDoSellProductsGetResponse
    {
        [JsonPropertyName("results")]
        public List<IDoSellGetProductsPutResult> Results { get; set; } = new();
    }

    public class IDoSellProductStocksData
    {
        [JsonPropertyName("productStocksQuantities")]
        public List<IDoSellProductStockQuantity> ProductStocksQuantities { get; set; }
    }

    public class IDoSellProductStockQuantity
    {
        [JsonPropertyName("stockId")]
        public int StockId { get; set; }
        [JsonPropertyName("productSizesData")]
        public List<IDoSellProductSizesData> ProductSizesData { get; set; }
    }

    public class IDoSellProductSizesData
    {
        [JsonPropertyName("sizeId")]
        public string SizeId { get; set; }
        [JsonPropertyName("sizePanelName")]
        public string SizePanelName { get; set; }
        [JsonPropertyName("productSizeCodeExternal")]
        public string ProductSizeCodeExternal { get; set; }
        [JsonPropertyName("productSizeQuantity")]
        public decimal? ProductSizeQuantity { get; set; }
    }

    public class ProductParameter
    {
        [JsonPropertyName("parameterId")]
        public int ParameterId { get; set; }
        [JsonPropertyName("parameterValueId")]
        public int? ParameterValueId { get; set; }
    }

    public class IDoSellCreateProductRequestProduct
    {
        [JsonPropertyName("productDisplayedCode")]
        public string ProductDisplayedCode { get; set; }
        [JsonPropertyName("productNames")]
        public IDoSellCreateProductRequestProductNames ProductNames { get; set; }
        [JsonPropertyName("productRetailPrice")]
        public decimal ProductRetailPrice { get; set; }
        [JsonPropertyName("productVat")]
        public decimal ProductVat { get; set; }
        [JsonPropertyName("productSizes")]
        public List<IDoSellProductSizesData> ProductSizes { get; set; }
    }

    public class IDoSellUpdateStockRequest
    {
        [JsonPropertyName("params")]
        public IDoSellUpdateStockRequestParams Params { get; set; }
    }

    public class IDoSellUpdateStockRequestParams
    {
        [JsonPropertyName("settings")]
        public Dictionary<string, object> Settings { get; set; }
        [JsonPropertyName("products")]
        public List<IDoSellUpdateStockProduct> Products { get; set; }
    }

    public class IDoSellUpdateStockProduct
    {
        [JsonPropertyName("productId")]
        public int ProductId { get; set; }
        [JsonPropertyName("productSizes")]
        public List<IDoSellProductSizesData> ProductSizes { get; set; }
    }

    public class IDoSellUpdateStockResponse
    {
        [JsonPropertyName("results")]
        public Results Results { get; set; }
    }

    public class Results
    {
        [JsonPropertyName("productsResults")]
        public List<ProductsResult> ProductsResults { get; set; }
    }

    public class ProductsResult
    {
        [JsonPropertyName("productId")]
        public int ProductId { get; set; }
        [JsonPropertyName("faultCode")]
        public int FaultCode { get; set; }
        [JsonPropertyName("faultString")]
        public string FaultString { get; set; }
    }

    /// <summary>Gabaryt paczki (wpisywany do JSON nazwą).</summary>
    public enum IDoSellPackageSize
    {
        A,
        B,
        C
    }

    public class IDoSellCreateSmilePackageResponse
    {
        [JsonPropertyName("results")]
        public object Results { get; set; }
    }
}
