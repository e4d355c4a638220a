namespace FenteBex.MAUI.Shared.Services.Pos.Oms;

public sealed record PosOmsCatalog(IReadOnlyList<PosOmsCatalogItem> Items, bool Complete, int Requests);

public sealed record PosOmsOrderLine(
    string Name, decimal Quantity, decimal UnitPrice, decimal TaxRate,
    string Sku, string Ean, string ExternalId, string ExternalVariantId);

/// <summary>Jedno zamówienie do wysłania — wszystkie pola gotowe do zmapowania, bez wyboru w runtime.</summary>
public sealed record PosOmsOrderDraft
{
	public required string KasaReceiptId { get; init; }
	public required string KasaOrderNumber { get; init; }
	public required string FiscalId { get; init; }
	/// <summary>Gotowy marker (<see cref="PosOmsMarker.Build"/>).</summary>
	public required string Marker { get; init; }
	/// <summary>Pole extended field, do którego idzie marker (ID).</summary>
	public required int MarkerFieldId { get; init; }
	/// <summary>Status startowy (ID).</summary>
	public required string StatusId { get; init; }
	public string? PaymentMethod { get; init; }
	public string? DeliveryMethod { get; init; }
	public string? BuyerEmail { get; init; }
	public string? Nip { get; init; }
	/// <summary>Paragon papierowy (w przeciwnym razie e-paragon).</summary>
	public bool Paper { get; init; }
	public DateTime SoldAt { get; init; }
	public required IReadOnlyList<PosOmsOrderLine> Lines { get; init; }
	/// <summary>Identyfikator magazynu.</summary>
	public string? InventoryId { get; init; }
	/// <summary>Opis zamówienia: numer paragonu, data sprzedaży, rodzaj paragonu i informacja,
	/// że do zamówienia nie należy wystawiać paragonu.</summary>
	public string Comment
		=> $"Paragon z kasy nr {FiscalId} ({KasaOrderNumber}), {SoldAt:dd.MM.yyyy HH:mm}"
		   + (Paper ? ", paragon papierowy" : ", e-paragon")
		   + ". Zamówienie założone przez AB eParagon — nie wystawiaj do niego paragonu.";
}

public sealed class PosOmsRejectedException(string message, Exception? inner = null) : Exception(message, inner);

public sealed class PosOmsUncertainException(string message, Exception? inner = null) : Exception(message, inner);

/// <summary>Marker paragonu Kasa Cloud zapisywany w zamówieniu.</summary>
public static class PosOmsMarker
{
	public const string Prefix = "ABKASA:";

	/// <summary>
	/// Builds the marker as prefix plus three colon-separated parts. For example, receipt "R:1",
	/// order "7" and fiscal "F9" give "ABKASA:R1:7:F9". Parts are cleaned, so null becomes empty.
	/// </summary>
	public static string Build(string kasaReceiptId, string kasaOrderNumber, string fiscalId)
	   => $"{Prefix}{Clean(kasaReceiptId)}:{Clean(kasaOrderNumber)}:{Clean(fiscalId)}";

	/// <summary>Prefiks markera do wyszukania zamówienia po ID paragonu Kasa Cloud.</summary>
	public static string SearchPrefix(string kasaReceiptId) => Prefix + Clean(kasaReceiptId) + ":";

	/// <summary>Czy wartość ma postać markera Kasa Cloud.</summary>
	public static bool IsKasaMarker(string? value)
		=> value is not null && value.TrimStart().StartsWith(Prefix, StringComparison.OrdinalIgnoreCase);

	/// <summary>Numer fiskalny z markera, albo null gdy to nie marker Kasa Cloud.</summary>
	public static string? FiscalId(string? value)
	{
		if (!IsKasaMarker(value)) return null;
		// Leading and trailing whitespace is allowed. The prefix check ignores case, but it has a
		// fixed length, so slicing by Prefix.Length always removes exactly the prefix.
		var parts = value!.Trim()[Prefix.Length..].Split(':');
		// Only the third part counts. An empty or whitespace-only fiscal part yields null, as does
		// a marker with fewer than three parts.
		return parts.Length >= 3 && parts[2].Trim().Length > 0 ? parts[2].Trim() : null;
	}

	/// <summary>ID paragonu Kasa Cloud z markera, albo null gdy to nie marker Kasa Cloud.</summary>
	public static string? KasaReceiptId(string? value)
	{
		if (!IsKasaMarker(value)) return null;
		var parts = value!.Trim()[Prefix.Length..].Split(':');
		return parts.Length >= 1 && parts[0].Trim().Length > 0 ? parts[0].Trim() : null;
	}

	// Dwukropek rozdziela człony markera, więc usuwamy go z samych członów.
	private static string Clean(string? s) => (s ?? "").Replace(":", "").Trim();
}
