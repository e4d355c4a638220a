/*
 * Holds a price list id and a name that may be null.
 */
namespace CalmeZa.Shared.Database
{
    public class NexoPriceListDto
    {
        public int Id { get; set; }
        public string? Name { get; set; }
    }
}
