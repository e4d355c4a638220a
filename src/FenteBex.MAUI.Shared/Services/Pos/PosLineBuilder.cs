using FenteBex.MAUI.Shared.Data;
using FenteBex.Printers;

namespace FenteBex.MAUI.Shared.Services.Pos;

/// <summary>
/// Per-group problems with a selection. An empty list means the selection is valid.
/// </summary>
public sealed record PosModifierCheck(IReadOnlyList<string> Errors)
{
  public IReadOnlyList<string> Errors { get; init; } = Errors;
  public bool IsValid => Errors.Count == 0;
}

/// <summary>Sale line naming and modifier selection rules against one product's groups — pure, no database.</summary>
public static class PosLineBuilder
{
  /// <summary>The shortest a base name may be cut to for the modifier suffix — below this the suffix pushes the whole name too far.</summary>
  internal const int MinBaseLength = 8;

  /// <summary>
  /// A line's receipt/display name: the product's name with its modifiers' short forms appended, one line on the receipt.
  /// Cleaning is applied before fitting. When the whole name is too long, the base name is cut so the suffix still fits;
  /// if that would leave too short a base, the whole name is cut at the limit.
  /// </summary>
  public static string LineName(string baseName, IEnumerable<string> shortNames, int maxLength)
  {
    var basePart = PrinterText.Clean(baseName);
    // Blank and whitespace-only short forms are dropped before joining, so a missing short name
    // leaves no double space.
    var suffix = PrinterText.Clean(string.Join(' ', shortNames.Where(s => !string.IsNullOrWhiteSpace(s))));
    // With no suffix to protect, the plain printer fit applies to the base name alone.
    if (suffix.Length == 0) return PrinterText.ItemName(basePart, maxLength);

    var full = basePart + " " + suffix;
    if (full.Length <= maxLength) return full;

    // Room left for the base after one space and the whole suffix; e.g. limit 40 and a
    // 12-character suffix leave 27.
    var room = maxLength - 1 - suffix.Length;
    // The base is cut only when it actually overflows the room and the room is at least
    // MinBaseLength; otherwise the joined name is fitted as a whole and the suffix may be cut.
    return room >= MinBaseLength && basePart.Length > room
      ? basePart[..room].TrimEnd() + " " + suffix
      : PrinterText.ItemName(full, maxLength);
  }

  /// <summary>
  /// Per-group problems with a selection: a required group with fewer than its minimum (required means at least one) chosen,
  /// or more than its maximum.
  /// </summary>
  public static PosModifierCheck Check(IReadOnlyList<PosModifierGroup> groups, IReadOnlyCollection<int> chosenOptionIds)
  {
    var errors = new List<string>();
    foreach (var group in groups)
    {
      // Counts only this group's options, so ids chosen in other groups never affect this group's
      // limits.
      var count = group.Options.Count(o => chosenOptionIds.Contains(o.Id));
      // Required lifts a zero Min to one; a larger Min stands as it is.
      var minimum = Math.Max(group.Min, group.Required ? 1 : 0);
      if (count < minimum) errors.Add(minimum == 1 ? $"Wybierz: {group.Name}." : $"{group.Name}: wybierz co najmniej {minimum}.");
      // A Max of zero or less means no upper limit.
      if (group.Max > 0 && count > group.Max)
        errors.Add(group.Max == 1 ? $"{group.Name}: wybierz tylko jedno." : $"{group.Name}: wybierz najwyżej {group.Max}.");
    }
    return new PosModifierCheck(errors);
  }

  /// <summary>The default selection per group — the defaulted options up to the group's maximum, in order.</summary>
  public static IReadOnlyList<int> DefaultSelection(IReadOnlyList<PosModifierGroup> groups) =>
    [.. groups.SelectMany(g => g.Options.Where(o => o.IsDefault).OrderBy(o => o.SortOrder).Take(Math.Max(1, g.Max)).Select(o => o.Id))];

  /// <summary>Builds one sale line from a product and the chosen modifiers, in group then option order.</summary>
  public static PosCartLine FromProduct(PosProduct product, IReadOnlyList<PosModifierGroup> groups,
    IReadOnlyCollection<int> chosenOptionIds, int maxNameLength, decimal quantity = 1, decimal? unitPriceOverride = null)
  {
    // Group then option order, each tie-broken by Id, keeps the name suffix and modifier list
    // stable for the same choice.
    var modifiers = groups.OrderBy(g => g.SortOrder).ThenBy(g => g.Id)
      .SelectMany(g => g.Options.OrderBy(o => o.SortOrder).ThenBy(o => o.Id)
        .Where(o => chosenOptionIds.Contains(o.Id))
        .Select(o => new PosCartModifier(g.Id, o.Id, o.Name, o.ShortName, o.PriceDelta)))
      .ToList();
    // An override replaces only the base price; modifier deltas are still added on top.
    var basePrice = unitPriceOverride ?? product.PriceBrutto;
    var line = new PosCartLine
    {
      ProductId = product.Id,
      Name = modifiers.Count == 0 ? PrinterText.ItemName(product.Name, maxNameLength) : LineName(product.Name, modifiers.Select(m => m.ShortName), maxNameLength),
      TaxRate = product.TaxRate,
      UnitPrice = basePrice + modifiers.Sum(m => m.PriceDelta),
      Quantity = quantity,
      Unit = product.Unit,
      AllowFractionalQuantity = product.AllowFractionalQuantity,
      IsPackaging = product.IsPackaging,
      Sku = product.Sku,
      Ean = product.Ean,
      Modifiers = modifiers,
    };
    // BaseName and BasePrice are set only for lines with modifiers, keeping the unmodified name
    // and price apart from the combined ones.
    if (modifiers.Count > 0)
    {
      line.BaseName = product.Name;
      line.BasePrice = basePrice;
    }
    return line;
  }

  /// <summary>
  /// The deposit line for a returnable packaging product: the deposit product's own name, rate and
  /// price, one unit per whole started unit of the line — never a negative or fractional quantity,
  /// which a physical fiscal printer rejects.
  /// </summary>
  public static PosCartLine? DepositFor(PosCartLine productLine, PosProduct? deposit, int maxNameLength)
  {
    if (deposit == null || !deposit.IsPackaging || deposit.IsArchived) return null;
    // Abs and Ceiling make a return (negative) or fractional line still yield a whole positive
    // count: -2.5 gives 3, 0.3 gives 1, 0 gives 1.
    var quantity = Math.Max(1, decimal.Ceiling(Math.Abs(productLine.Quantity)));
    return new PosCartLine
    {
      ProductId = deposit.Id,
      Name = PrinterText.ItemName(deposit.Name, maxNameLength),
      TaxRate = deposit.TaxRate,
      UnitPrice = deposit.PriceBrutto,
      Quantity = quantity,
      Unit = deposit.Unit,
      IsPackaging = true,
      Sku = deposit.Sku,
      Ean = deposit.Ean,
    };
  }
}
