using System;
using System.Collections.Generic;
using System.Linq;

namespace FenteBex.MAUI.Shared.Services.Pos;

/// <summary>
/// Paleta kolorów kategorii (§14.2.5 hover-opcja 3). Kolor trzymany w bazie jako #rrggbb, żeby ten sam odcień dało się użyć w CSS i rastrze paragonu.
/// </summary>
public static class PosColors
{
    /// <summary>Nazwa → #rrggbb, dopuszczalne nazwy z przecinka: „zielony, czerwony, niebieski, żółty, pomarańczowy, fioletowy, różowy, brązowy, szary, czarny, turkusowy, oliwkowy, granatowy, bordowy”.</summary>
    public static readonly IReadOnlyDictionary<string, string> Named = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["zielony"] = "#3f8f5f",   ["czerwony"] = "#c0392b",   ["niebieski"] = "#2e6da4", ["granatowy"] = "#1f3a5f",
        ["żółty"] = "#d4a017",      ["zolty"] = "#d4a017",
        ["pomarańczowy"] = "#e07b24", ["pomaranczowy"] = "#e07b24",
        ["fioletowy"] = "#7d4ca1",  ["różowy"] = "#c2577a",    ["rozowy"] = "#c2577a",
        ["brązowy"] = "#8b5a2b",    ["brazowy"] = "#8b5a2b",    ["szary"] = "#6c757d",
        ["czarny"] = "#2b2b2b",     ["turkusowy"] = "#1a9c95",  ["oliwkowy"] = "#7a8b3a",  ["bordowy"] = "#7b1e3a",
    };

    /// <summary>Przetwarza treść pola z picker + własne pole: przyjmuje nazwę z <see cref="Named"/> albo #rrggbb/rgb (w dowolnej wielkości liter). Null → brak koloru.</summary>
    public static string Parse(string? text)
    {
        // Blank input means no colour and returns null, the same result as an unrecognised value.
        // SaveAsync calls Parse only for non-blank input, so there a null always means a
        // rejection.
        if (string.IsNullOrWhiteSpace(text)) return null;
        var t = text.Trim();
        if (Named.TryGetValue(t, out var named)) return named;
        var hex = t.TrimStart('#');
        // A three-digit form is expanded by doubling each digit, so "#a1f" becomes "#aa11ff".
        if (hex.Length == 3 && hex.All(Uri.IsHexDigit)) hex = string.Concat(hex.Select(c => $"{c}{c}")); // #RGB → #RRGGBB
        if (hex.Length != 6 || !hex.All(Uri.IsHexDigit)) return null;
        // The result is always in lower-case #rrggbb form, whatever the input was: a name, three
        // hex digits, six hex digits, with or without the hash.
        return "#" + hex.ToLowerInvariant();
    }
}
