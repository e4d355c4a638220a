using System.Globalization;
using CalmeZa.Shared.Baselinker.Models;
using CalmeZa.Shared.UserInfo;

namespace CalmeZa.Shared.Utilities;

/// <summary>
/// Symulowane dokumenty WZ tworzone na podstawie statusu zamówienia.
/// Ich serie leżą w osobnym przedziale identyfikatorów: powyżej <see cref="SeriesIdBase"/> i nie więcej niż int.MaxValue.
/// </summary>
public static class StatusWzSimulation
{
    /// <summary>Dolny kres przedziału, powyżej którego identyfikator (do int.MaxValue) jest symulowaną serią WZ.</summary>
    public const long SeriesIdBase = 2_000_000_000L;

    /// <summary>
    /// The range is (2,000,000,000, 2,147,483,647], so simulated ids still fit in an int.
    /// </summary>
    public static bool IsSimulatedSeries(long id) => id > SeriesIdBase && id <= int.MaxValue;

    /// <summary>Identyfikator o jeden większy od największego zajętego w przedziale symulowanych WZ.</summary>
    public static long AllocateSeriesId(IEnumerable<StatusWzRule>? rules)
    {
        // Starting from the base means the first id allocated is 2,000,000,001.
        var max = SeriesIdBase;
        if (rules is not null)
        {
            foreach (var r in rules)
            {
                // Series outside the simulated range are ignored, so ordinary ERP series never
                // raise the result.
                if (r is null || !IsSimulatedSeries(r.SeriesId)) continue;
                if (r.SeriesId > max) max = r.SeriesId;
            }
        }
        // There is no upper bound check: after int.MaxValue the result would fall outside the
        // range.
        return max + 1;
    }

    /// <summary>Reguła dla danego statusu z symulowaną serią; <c>null</c>, gdy jej brak.</summary>
    public static StatusWzRule? FindRule(UserSettings us, long statusId)
    {
        if (statusId <= 0 || us?.OMSStatusToWzRules is null) return null;
        // When several rules match, the first one wins.
        return us.OMSStatusToWzRules.FirstOrDefault(r => r is not null && r.StatusId == statusId && IsSimulatedSeries(r.SeriesId));
    }

    /// <summary>Nazwa symulowanej serii: numer dokumentu i nazwa statusu (albo jego identyfikator).</summary>
    public static string SeriesName(StatusWzRule r, IReadOnlyDictionary<long, string>? statuses)
    {
        string sname;
        sname = statuses is not null && statuses.TryGetValue(r.StatusId, out var n) && !string.IsNullOrWhiteSpace(n)
            ? n
            : r.StatusId.ToString(CultureInfo.InvariantCulture);
        return BuildFullNumber(r) + " ze statusu: " + sname;
    }

    /// <summary>
    /// Dopisuje serie symulowanych WZ z reguł do konfiguracji OMS.
    /// </summary>
    public static void AppendSimulatedSeries(OMSConfigurationData data, UserSettings us)
    {
        // The series map is always created, even when there are no rules.
        data.Series ??= [];
        if (us?.OMSStatusToWzRules is null) return;
        foreach (var r in us.OMSStatusToWzRules)
        {
            if (r is null || r.StatusId <= 0 || !IsSimulatedSeries(r.SeriesId)) continue;
            // Assignment by key overwrites an entry with the same id, so a repeated SeriesId keeps
            // the last rule's name.
            data.Series[r.SeriesId] = SeriesName(r, data.Statuses);
        }
    }

    /// <summary>
    /// Numer dokumentu: „WZ”, z symbolem klienta w nawiasach kwadratowych, gdy go podano.
    /// </summary>
    public static string BuildFullNumber(StatusWzRule r)
    {
        if (!string.IsNullOrWhiteSpace(r.CustomerSymbol))
            return "WZ[" + r.CustomerSymbol.Trim() + "]";
        return "WZ";
    }

    /// <summary>
    /// Buduje fakturę symulowanego WZ z zamówienia: pozycje, koszt dostawy (o ile reguła go nie pomija),
    /// uwagi oraz kurs PLN dla innej waluty. Rzuca wyjątek, gdy dla waluty innej niż PLN brakuje kursu.
    /// </summary>
    public static BaselinkerInvoice? BuildSimulatedInvoice(BaselinkerOrder order, StatusWzRule rule,
        UserSettings us, long invoiceId, DateTimeOffset now, decimal? plnExchangeRate, DateTime? exchangeDate = null)
    {
        ArgumentNullException.ThrowIfNull(order);
        ArgumentNullException.ThrowIfNull(rule);
        ArgumentNullException.ThrowIfNull(us);

        var ts = now.ToUnixTimeSeconds();
        // An empty currency is treated as PLN; a non-PLN currency needs a positive rate.
        var bldCurrency = string.IsNullOrWhiteSpace(order.Currency) ? "PLN" : order.Currency.Trim();
        var isPln = bldCurrency.Equals("PLN", StringComparison.OrdinalIgnoreCase);
        if (!isPln && (!plnExchangeRate.HasValue || plnExchangeRate.Value <= 0m))
            throw new InvalidOperationException("Brak kursu waluty " + bldCurrency + " do PLN dla WZ ze statusu.");

        var bldItems = new List<Item>();
        foreach (var p in order.Products ?? [])
            bldItems.Add(NewItem(p.Name, p.Sku, p.Ean, p.PriceBrutto, p.TaxRate, p.Quantity));
        if (!rule.SkipShipping && order.DeliveryPrice > 0m)
        {
            // Shipping uses the highest item VAT rate, or 23 when there are no items.
            var bldTax = bldItems.Count > 0 ? bldItems.Max(x => x.TaxRate) : 23m;
            bldItems.Add(NewItem(us.DeliveryPrefix + order.DeliveryMethod, "", "", order.DeliveryPrice, bldTax, 1));
        }

        // A notes field of 0 skips reading; the notes are transliterated to Windows-1250 and then
        // trimmed.
        var bldNotes = rule.NotesFieldId == 0 ? "" : TransliterationHelper.TransliterateToWindows1250(ReadNotes(order, rule.NotesFieldId)).Trim();

        return new BaselinkerInvoice
        {
            InvoiceId = invoiceId,
            OrderId = order.OrderId,
            SeriesId = rule.SeriesId,
            InvoiceTypeString = "normal",
            Number = BuildFullNumber(rule),
            Year = now.Year,
            Month = now.Month,
            Postfix = "",
            DateAdd = ts,
            DateSell = ts,
            DatePayTo = ts,
            Currency = bldCurrency,
            TotalPriceBrutto = bldItems.Sum(x => x.PriceBrutto * x.Quantity),
            TotalPriceNetto = bldItems.Sum(x => x.PriceNetto * x.Quantity),
            InvoiceFullname = order.InvoiceFullname ?? "",
            InvoiceCompany = order.InvoiceCompany ?? "",
            InvoiceNip = order.InvoiceNip ?? "",
            InvoiceAddress = order.InvoiceAddress ?? "",
            InvoiceCity = order.InvoiceCity ?? "",
            InvoicePostcode = order.InvoicePostcode ?? "",
            InvoiceCountry = order.InvoiceCountry ?? "",
            InvoiceCountryCode = !string.IsNullOrWhiteSpace(order.InvoiceCountryCode)
                ? order.InvoiceCountryCode
                : order.DeliveryCountryCode ?? "",
            Seller = "",
            Payment = "",
            AdditionalInfo = bldNotes,
            CorrectingReason = "",
            ExternalInvoiceNumber = "",
            ExchangeCurrency = isPln ? "" : "PLN",
            ExchangeRate = isPln ? null : plnExchangeRate,
            ExchangeDate = isPln || !exchangeDate.HasValue
                ? ""
                : exchangeDate.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            ExchangeInfo = "",
            ExternalId = "",
            Items = bldItems
        };
    }

    private static Item NewItem(string? name, string? sku, string? ean, decimal priceBrutto, decimal taxRate, int quantity)
        => new()
        {
            Name = name ?? "",
            Sku = sku ?? "",
            Ean = ean ?? "",
            PriceBrutto = priceBrutto,
            PriceNetto = taxRate > 0m ? Math.Round(priceBrutto / (1m + taxRate / 100m), 2, MidpointRounding.AwayFromZero) : priceBrutto,
            TaxRate = taxRate,
            Quantity = quantity
        };

    /// <summary>
    /// Uwagi z pola wskazanego w regule: 0 – brak, -1 – komentarz klienta, -2 – komentarz sprzedawcy,
    /// -3 i -4 – pola dodatkowe, wartość dodatnia – własne pole dodatkowe zamówienia.
    /// </summary>
    public static string ReadNotes(BaselinkerOrder order, int notesFieldId)
    {
        if (order is null) return "";
        string? raw = notesFieldId switch
        {
            0 => null,
            -1 => order.UserComments,
            -2 => order.AdminComments,
            -3 => order.ExtraField1,
            -4 => order.ExtraField2,
            > 0 => ReadCustomExtraField(order, notesFieldId),
            _ => null
        };
        // Unknown negative ids and missing fields give an empty string.
        return raw?.Trim() ?? "";
    }

    private static string? ReadCustomExtraField(BaselinkerOrder order, int fieldId)
    {
        if (order.CustomExtraFields is null || !order.CustomExtraFields.TryGetValue(fieldId, out var cf) || cf is null)
            return null;
        // A non-blank string value wins over a date.
        if (!string.IsNullOrWhiteSpace(cf.String))
            return cf.String;
        if (cf.Date.HasValue)
            return cf.Date.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        return null;
    }
}
