namespace FenteBex.MAUI.Shared.Services.Pos;

/// <summary>
/// A modifier option being edited in the catalog editor — a plain mutable shape.
/// </summary>
public sealed class PosModifierOptionInput
{
  /// <summary>
  /// Null marks an option not yet stored.
  /// </summary>
  public int? Id { get; set; }
  public string Name { get; set; } = "";
  public string? ShortName { get; set; }
  public decimal PriceDelta { get; set; }
  /// <summary>
  /// Marks the option for the proposed default selection.
  /// </summary>
  public bool IsDefault { get; set; }
}
