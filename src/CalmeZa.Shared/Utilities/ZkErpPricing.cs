using CalmeZa.Shared.UserInfo;

namespace CalmeZa.Shared.Utilities;

/// <summary>
/// Pomocnicze funkcje na regułach „status OMS → cena Subiekta" (<see cref="UserSettings.OMSStatusToZkErpPriceRules"/>).
/// Identyfikatory cen <c>sprz_CenaN</c> liczbami 1–10, wyliczone poziomy Subiekta liczbami 0 i ujemnymi.
/// </summary>
public static class ZkErpPricing
{
    /// <summary>
    /// Pierwsza reguła dla podanego statusu OMS; null przy niedodatnim statusie lub braku reguł.
    /// </summary>
    public static ZkErpPriceRule? FindRule(UserSettings us, long statusId) =>
        statusId <= 0 || us?.OMSStatusToZkErpPriceRules == null
            ? null
            : us.OMSStatusToZkErpPriceRules.FirstOrDefault(r => r != null && r.StatusId == statusId);

    /// <summary>
    /// Nazwa poziomu cen identyfikowanego liczbą: 1–10 to <c>sprz_CenaN</c> (nazwa skonfigurowana
    /// albo „Poziom ceny N"), pozostałe z listy wyliczonych poziomów.
    /// </summary>
    public static string PriceLevelName(int id, IEnumerable<CalmeZa.Shared.Database.SubiektModels.SubiektPriceFieldName>? names)
    {
        var text = id.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // Ids 1–10 always get a name: the configured one, trimmed, or "Poziom ceny N" when it is
        // blank.
        if (id is >= 1 and <= 10)
        {
            var configured = names?.FirstOrDefault(n => n != null && n.Id == id)?.Name;
            return !string.IsNullOrWhiteSpace(configured) ? configured.Trim() : $"Poziom ceny {text}";
        }

        foreach (var computed in ComputedPriceLevels)
            if (computed.Id == id) return computed.Name;
        // Ids outside 1–10 that are not in ComputedPriceLevels, for example 11 or -15, get a
        // visible "unknown" label instead of throwing.
        return $"Nieznana cena ({text})";
    }

    /// <summary>Czy id poziomu cen mieści się w zakresie −14..10.</summary>
    public static bool IsValidPriceLevel(int id) => id is >= -14 and <= 10;

    /// <summary>Czy istnieje choć jedna reguła z dodatnim id statusu.</summary>
    public static bool AnyActive(UserSettings? us) =>
        us?.OMSStatusToZkErpPriceRules is { } rules && rules.Any(r => r != null && r.StatusId > 0);

    /// <summary>
    /// Przy cenach z ZK i aktywnych regułach: komunikat, gdy wartość brutto dokumentu różni się
    /// od wartości w sklepie o więcej niż 0,01. Null = brak rozjazdu lub reguły nieaktywne.
    /// </summary>
    public static string? FinalDocPriceMismatch(UserSettings? us, bool pricesFromZk, decimal shopTotal, decimal documentTotal, string documentKind)
    {
        if (!pricesFromZk || !AnyActive(us)) return null;
        // Both totals are rounded to 2 places first; a difference of exactly 0.01 is tolerated,
        // e.g. 100.00 vs 100.01 passes while 100.00 vs 100.02 is reported.
        if (Math.Abs(Math.Round(shopTotal, 2) - Math.Round(documentTotal, 2)) <= 0.01m) return null;
        // pl-PL formats the amounts with a decimal comma to suit the Polish message.
        var pl = System.Globalization.CultureInfo.GetCultureInfo("pl-PL");
        return $"{documentKind}: wartość brutto z ZK ({documentTotal.ToString("0.00", pl)}) różni się od wartości dokumentu w sklepie ({shopTotal.ToString("0.00", pl)}). " +
               "Włączone są reguły 'ZK z cenami z Subiekta', a dokument sprzedaży musi mieć ceny ze sklepu — nie wystawiam go.";
    }

    /// <summary>
    /// Przy aktywnych regułach: komunikat, gdy faktura zaliczkowa końcowa miałaby powstać ze
    /// zwykłego ZK (podtyp 0). Null = brak ryzyka.
    /// </summary>
    public static string? AdvanceFinalOnOrdinaryZk(UserSettings? us, int? baseZkSubtype)
    {
        // A null subtype (unknown) is not flagged; only an explicit 0 triggers the refusal.
        if (!AnyActive(us) || baseZkSubtype != 0) return null;
        return "Faktura zaliczkowa końcowa powstałaby na podstawie zwykłego ZK, które może mieć ceny z Subiekta " +
               "(włączone reguły 'ZK z cenami z Subiekta') — nie wystawiam jej. Dokument musi powstać z ZK zaliczkowego.";
    }

    /// <summary>Czy id oznacza cenę wyliczaną z dostaw (−9..−1).</summary>
    public static bool IsDeliveryBased(int id) => id is >= -9 and <= -1;

    /// <summary>
    /// Wyliczone poziomy cen Subiekta GT z nazwami do prezentacji.
    /// </summary>
    public static IReadOnlyList<(int Id, string Name)> ComputedPriceLevels { get; } = new List<(int Id, string Name)>
    {
        (0, "Cena kartotekowa towaru"),
        (-1, "Cena z ostatniej dostawy"),
        (-2, "Średnia ważona cena z istniejących dostaw"),
        (-3, "Średnia arytmetyczna cena z istniejących dostaw"),
        (-4, "Cena z najstarszej, istniejącej dostawy"),
        (-5, "Cena z najmłodszej, istniejącej dostawy"),
        (-6, "Minimalna cena z istniejących dostaw"),
        (-7, "Maksymalna cena z istniejących dostaw"),
        (-8, "Minimalna cena dostawy"),
        (-9, "Maksymalna cena dostawy"),
        (-10, "Ostatnia cena sprzedaży"),
        (-11, "Ostatnia cena sprzedaży kontrahenta"),
        (-12, "Ostatnia cena zakupu"),
        (-13, "Ostatnia cena zakupu kontrahenta"),
        (-14, "Ostatnia cena przychodu")
    };
}
