namespace FenteBex.MAUI.Shared.Services.Pos;

/// <summary>A modifier group being edited in the catalog editor — a plain mutable shape.</summary>
public sealed class PosModifierGroupInput
{
  /// <summary>
  /// Null marks a group not yet stored.
  /// </summary>
  public int? Id { get; set; }
  public string Name { get; set; } = "";
  /// <summary>
  /// Defaults to a single choice; zero means no upper limit when checked.
  /// </summary>
  public int Max { get; set; } = 1;
  public bool Required { get; set; }
  /// <summary>
  /// Required raises a zero Min to one when the selection is checked.
  /// </summary>
  public int Min { get; set; }
  public List<PosModifierOptionInput> Options { get; set; } = new();
}
