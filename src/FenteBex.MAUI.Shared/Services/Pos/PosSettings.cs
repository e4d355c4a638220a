namespace FenteBex.MAUI.Shared.Services.Pos;

/// <summary>
/// Ustawienia sprzedaży POS.
/// </summary>
public sealed class PosSettings
{
    // ===== Płatność =====
    /// <summary>Płatność gotówką: drukuj i zakończ natychmiast albo najpierw przelicz resztę.</summary>
    public PosCashMode CashMode { get; set; }
    /// <summary>Powrót z podglądu paragonu na ekran sprzedaży (0 = wyłączony).</summary>
    public int AutoReturnSeconds { get; set; } = 8;

    // ===== Uprawnienia kasjera =====
    /// <summary>
    /// Włącza odrębny rejestr kasjerów.
    /// </summary>
    public bool CashiersEnabled { get; set; } = false;
    public bool PinOnlyLogin { get; set; } = false;
    /// <summary>Próg rabatu ręcznego, powyżej którego od kasjera wymagany jest PIN kierownika.</summary>
    public decimal DiscountWithoutManagerPercent { get; set; } = 10m;
    /// <summary>Kasjer może zmienić cenę pozycji przy sprzedaży.</summary>
    public bool CashierCanSetPriceAtSale { get; set; } = true;

    // ===== e-paragon =====
    public bool EReceiptKidEnabled { get; set; } = false;

    // ===== Stanowisko =====
    /// <summary>Bezczynność → zablokuj stanowisko. 0 = wyłączone.</summary>
    public int IdleLockMinutes { get; set; } = 15;

    // ===== Katalog =====
    /// <summary>Skąd stanowisko POS pobiera katalog asortymentu.</summary>
    public PosCatalogSource CatalogSource { get; set; }

    // ===== Katalog Base =====
    /// <summary>ID katalogu Base, z którego czytany jest katalog towarów POS.</summary>
    public string? BaseLinkerInventoryId { get; set; }
    /// <summary>Magazyn BaseLinkera, z którego POS pokazuje stan.</summary>
    public string? BaseLinkerWarehouseId { get; set; }
    /// <summary>Grupa cenowa BaseLinkera używana przy sprzedaży w POS.</summary>
    public string? BaseLinkerPriceGroupId { get; set; }
    /// <summary>Zapisywanie sprzedaży z kasy jako zamówień w BaseLinkerze.</summary>
    public bool OmsOrdersEnabled { get; set; }
    /// <summary>Status zamówień zapisywanych z kasy.</summary>
    public string? OmsOrderStatusId { get; set; }
    /// <summary>Metoda płatności zamówień zapisywanych z kasy.</summary>
    public string? OmsOrderPaymentMethod { get; set; }
    /// <summary>Sposób dostawy zamówień zapisywanych z kasy.</summary>
    public string? OmsOrderDeliveryMethod { get; set; }
    /// <summary>Pole dodatkowe w BaseLinkerze na znacznik kasy; <see cref="MarkerFieldId"/> jest wyprowadzane z tego pola.</summary>
    public string? OmsOrderMarkerField { get; set; }
    public System.DateTime? OmsOrdersFromUtc { get; set; }
    /// <summary>
    /// Shallow copy: every member is a value type, a string or a nullable, so the copy can be
    /// edited without touching the original.
    /// </summary>
    public PosSettings Clone() => (PosSettings)MemberwiseClone();
    /// <summary>
    /// Derived from OmsOrderMarkerField on every read; excluded from JSON so it is never stored
    /// separately and cannot drift from its source.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public int MarkerFieldId => int.TryParse(OmsOrderMarkerField, out var id) && id > 0 ? id : 0;
    /// <summary>
    /// Returns the first failing message or null; 0 stays valid for AutoReturnSeconds and
    /// IdleLockMinutes because 0 means switched off.
    /// </summary>
    public string? Validate()
    {
        {
            var v = AutoReturnSeconds;
            if (v is < 0 or > 600)
                return "Czas powrotu do sprzedaży podaj od 0 do 600 sekund.";
        }
        {
            decimal v = DiscountWithoutManagerPercent;
            if (v is < 0m or > 100m)
                return "Próg rabatu bez kierownika podaj od 0 do 100%.";
        }
        {
            var v = IdleLockMinutes;
            if (v is < 0 or > 1440)
                return "Blokadę po bezczynności podaj od 0 do 1440 minut.";
        }

        return null;
    }
    /// <summary>
    /// Checked separately from Validate; returns the first problem found, in the order the checks
    /// are written.
    /// </summary>
    public string? ValidateOms()
    {
        // Rejects text that was entered but does not parse to a positive id, even while order
        // saving is switched off.
        if (!string.IsNullOrWhiteSpace(OmsOrderMarkerField) && MarkerFieldId == 0)
            return "Wybierz pole na znacznik kasy z listy.";
        if (OmsOrdersEnabled)
        {
            if (string.IsNullOrWhiteSpace(OmsOrderStatusId))
                return "Wybierz status zamówień z kasy — osobny, który w sklepie nie wystawia paragonów.";
            // This also covers an empty marker field, which the check above lets through.
            if (MarkerFieldId == 0)
                return "Wybierz pole na znacznik kasy — bez niego program nie rozpozna zamówień z kasy po awarii.";
        }
        // Only a BaseLinker catalogue source needs an inventory id; other sources skip this check.
        if (CatalogSource == PosCatalogSource.BaseLinker && string.IsNullOrWhiteSpace(BaseLinkerInventoryId))
            return "Wybierz katalog Base, z którego kasa ma brać towary.";
        return null;
    }
}
