/*
 * Plain pair of a numeric Id and a price field Name.
 */
namespace CalmeZa.Shared.Database.SubiektModels;

public class SubiektPriceFieldName
{
    public int Id { get; set; }
    public string Name { get; set; }
}
