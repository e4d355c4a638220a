/*
 * Response types for listing inventory price groups and warehouses; each adds one list to the
 * shared status fields.
 */
using System.Text.Json.Serialization;

namespace CalmeZa.Shared.Baselinker.Models
{
    public class GetBaselinkerInventoryPriceGroupsListResponse:BaselinkerResponseStatusBase
    {
        [JsonPropertyName("price_groups")]
        public List<BaselinkerPriceGroup> PriceGroups { get; set;}
    }

    public class GetBaselinkerInventoryWarehousesListResponse : BaselinkerResponseStatusBase
    {
        [JsonPropertyName("warehouses")]
        public List<BaselinkerInventoryWarehouse> Warehouses { get; set; }
    }
}
