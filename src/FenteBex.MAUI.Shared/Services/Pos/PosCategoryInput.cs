using FenteBex.MAUI.Shared.Data;

namespace FenteBex.MAUI.Shared.Services.Pos;

/// <summary>Categories input (add/update from the editor grid).</summary>
public sealed class PosCategoryInput
{
    /// <summary>
    /// Null Id means a new category to add; a value updates that category.
    /// </summary>
    public int? Id { get; set; }
    public string Name { get; set; } = "";
    public string? Color { get; set; }
    public string? Icon { get; set; }
}
