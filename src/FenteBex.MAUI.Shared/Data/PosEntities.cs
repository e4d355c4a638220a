using System.ComponentModel.DataAnnotations;
using FenteBex.MAUI.Shared.Services.Pos;

namespace FenteBex.MAUI.Shared.Data;

/// <summary>
/// Produkt POS (PLU). <see cref="PriceBrutto"/> to cena BRUTTO (z VAT) przechowywana w groszach.
/// <see cref="Unit"/>: "szt." lub jednostka wagowa, np. "kg". <see cref="IsPackaging"/> = opakowanie zwrotne kaucyjne.
/// </summary>
public sealed class PosProduct
{
    public int Id { get; set; }

    /// <summary>Nazwa WYŚWIETLANA i drukowana na paragonie.</summary>
    [Required, MaxLength(40)] public string Name { get; set; } = "";
    /// <summary>
    /// Longer, free-form name, separate from the 40-character Name printed on the receipt.
    /// </summary>
    [Required, MaxLength(200)] public string DisplayName { get; set; } = "";
    /// <summary>Nazwa znormalizowana (uppercase, bez diakrytyków) do deduplikacji i dopasowania z danych fiskalnych. Pole WYSZUKIWANIA — nie trafia na paragon.</summary>
    [Required, MaxLength(40)] public string NameKey { get; set; } = "";
    /// <summary>Kod kreskowy (EAN) do skanowania; wiele kodów na produkt → tabela <see cref="PosProductCode"/>.</summary>
    [MaxLength(50)] public string? Sku { get; set; }
    /// <summary>
    /// Length 20 covers EAN-13 and similar codes; any further codes for the product go in
    /// PosProductCode rows.
    /// </summary>
    [MaxLength(20)] public string? Ean { get; set; }
    /// <summary>Stawka VAT w procentach (nieujemna).</summary>
    public decimal TaxRate { get; set; }
    /// <summary>Jednostka: "szt." lub jednostka miary dla towarów wagowych, np. "kg".</summary>
    [MaxLength(10)] public string Unit { get; set; } = "szt.";
    /// <summary>Cena BRUTTO w groszach.</summary>
    public decimal PriceBrutto { get; set; }
    /// <summary>Gdy true, ilość może być ułamkowa (np. 1,234 kg).</summary>
    public bool AllowFractionalQuantity { get; set; }
    /// <summary>Opakowanie zwrotne (kaucja) — produkt kaucji nie ma kaucji (guard).</summary>
    public bool IsPackaging { get; set; }
    /// <summary>Pokaz na Quick Buttonach (ulubione).</summary>
    public bool IsFavorite { get; set; }
    /// <summary>
    /// Order of the quick buttons; it only matters when IsFavorite is true.
    /// </summary>
    public int FavoriteOrder { get; set; }
    /// <summary>
    /// Archived products are kept rather than deleted, so rows that reference them still resolve.
    /// </summary>
    public bool IsArchived { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }

    // ---- Kategorie (PR-1 kasa dotykowa) ----
    /// <summary>Kategoria (siatka kafelków). Null = bez kategorii.</summary>
    public int? CategoryId { get; set; }
    /// <summary>Kolor kafelka w #RRGGBB lub null (dziedzicz z kategorii).</summary>
    [MaxLength(9)] public string? Color { get; set; }
    /// <summary>Ścieżka do pliku zdjęcia kafelka (PR-3). Null = brak.</summary>
    [MaxLength(260)] public string? ImagePath { get; set; }

    // ---- Panele produktu (PR-3) ----
    /// <summary>Adres obrazka kafelka (URL lub ścieżka do pliku). Null = brak.</summary>
    [MaxLength(1000)] public string? ImageUrl { get; set; }
    /// <summary>Kolejność kafelka w siatce (rosnąco). Default 0.</summary>
    public int SortOrder { get; set; }
    /// <summary>Grupa wariantów, np. nazwa przedmiotu bazowego lub SKU rodzica; null = pozycja samodzielna.</summary>
    [MaxLength(100)] public string? VariantGroup { get; set; }

    /// <summary>
    /// Opakowanie zwrotne ("Kaucja") powiązane z produktem. FK nullable —
    /// brak = produkt bez kaucji.
    /// </summary>
    public int? DepositProductId { get; set; }

    // ---- Pochodzenie / OMS (PR-S2 — Plan B) ----
    /// <summary>Kto jest właścicielem rekordu.</summary>
    public PosProductOrigin Origin { get; set; }
    /// <summary>
    /// Identyfikator produktu nadrzędnego po stronie backendu OMS — kompozyt
    /// treści i pozycji, np. '{contentGuid}_{position}'.
    /// </summary>
    [MaxLength(64)] public string? ExternalId { get; set; }
    /// <summary>Identyfikator (marker) wybranego wariantu/rozmiaru po stronie OMS.</summary>
    [MaxLength(64)] public string? ExternalVariantId { get; set; }
    /// <summary>Stan magazynowy. Null = brak danych.</summary>
    public decimal? Stock { get; set; }
    /// <summary>Kiedy rekord został ostatnio zsynchronizowany. Null = lokalny.</summary>
    public DateTime? SyncedAt { get; set; }
    /// <summary>
    /// Użytkownik jawnie nadpisał zdalną cenę lokalną — sync nie nadpisuje ceny/nazwy tego towaru.
    /// </summary>
    public bool LocalOverride { get; set; }
    /// <summary>Cena obliczona i zamrożona po stronie OMS. Drukarka nie wyznacza ceny dla sprzedaży OMS.</summary>
    public bool PriceAtSale { get; set; }

    // ---- Powiązania (PR-1 sprzedaż szybka) ----
    public List<PosProductCode> Codes { get; set; } = new();
    /// <summary>
    /// Join rows carry their own SortOrder, so a product can order shared modifier groups
    /// differently.
    /// </summary>
    public List<PosProductModifierGroup> ModifierGroups { get; set; } = new();
}

/// <summary>Alternatywny kod kreskowy produktu (wiele kodów → ten sam produkt).</summary>
public sealed class PosProductCode
{
    public int Id { get; set; }
    /// <summary>
    /// Several codes may point to the same product; each Code should resolve to a single product
    /// when scanning.
    /// </summary>
    public int ProductId { get; set; }
    [Required, MaxLength(50)] public string Code { get; set; } = "";
}

/// <summary>Kategoria produktów (siatka kafelków). Kolejność: SortOrder rosnąco + Name.</summary>
public sealed class PosCategory
{
    public int Id { get; set; }
    [Required, MaxLength(60)] public string Name { get; set; } = "";
    /// <summary>Kolor w #RRGGBB. Null = brak koloru (kafelek kategorii bez barwy).</summary>
    [MaxLength(9)] public string? Color { get; set; }
    /// <summary>Ikona kategorii (Material Symbols ligature) lub null.</summary>
    [MaxLength(40)] public string? Icon { get; set; }
    public int SortOrder { get; set; }
    public bool IsArchived { get; set; }
}

/// <summary>
/// Grupa modyfikatorów (np. "Mleko"). <see cref="Required"/>: kelner musi wybrać przed
/// dodaniem do koszyka; <see cref="Min"/>/<see cref="Max"/> ograniczają liczbę wyborów.
/// Jest szablonem — przypisywany do produktów przez <see cref="PosProductModifierGroup"/>.
/// </summary>
public sealed class PosModifierGroup
{
    public int Id { get; set; }
    [Required, MaxLength(60)] public string Name { get; set; } = "";
    public bool Required { get; set; }
    public int Min { get; set; }
    /// <summary>
    /// Defaults to one choice; Min 0 with Required false makes the group optional.
    /// </summary>
    public int Max { get; set; } = 1;
    public int SortOrder { get; set; }

    public List<PosModifierOption> Options { get; set; } = new();
}

/// <summary>
/// Opcja modyfikatora (np. "Owsiane"). <see cref="PriceDelta"/> = dopłata
/// brutto w groszach. Domyślna opcja w grupie = <see cref="IsDefault"/>.
/// </summary>
public sealed class PosModifierOption
{
    public int Id { get; set; }
    /// <summary>
    /// Option belongs to exactly one group; the group reaches products only through
    /// PosProductModifierGroup.
    /// </summary>
    public int GroupId { get; set; }
    [Required, MaxLength(60)] public string Name { get; set; } = "";
    /// <summary>Skrócona nazwa pokazywana na drukowanym paragonie.</summary>
    [MaxLength(20)] public string ShortName { get; set; } = "";
    /// <summary>Dopłata brutto w groszach (ujemna = rabat).</summary>
    public decimal PriceDelta { get; set; }
    public bool IsDefault { get; set; }
    public int SortOrder { get; set; }
}

/// <summary>
/// Powiązanie produktu z grupą modyfikatorów (M:N z dodatkowym polem kolejności).
/// </summary>
public sealed class PosProductModifierGroup
{
    /// <summary>
    /// Composite identity of ProductId and GroupId; one row per pair.
    /// </summary>
    public int ProductId { get; set; }
    public int GroupId { get; set; }
    public int SortOrder { get; set; }
}

/// <summary>
/// Preset rabatu widoczny jako przycisk przy produkcie lub w koszyku. <see cref="Percent"/> /
/// <see cref="Amount"/> określają % lub kwotę. <see cref="RequiresReason"/> wymaga wyboru
/// powodu przed zastosowaniem; <see cref="RequiresManager"/> wymaga login PIN managera.
/// </summary>
public sealed class PosDiscountPreset
{
    public int Id { get; set; }
    [Required, MaxLength(40)] public string Name { get; set; } = "";
    /// <summary>
    /// Both values are nullable; the shown code does not decide which one applies when both or
    /// neither are set.
    /// </summary>
    public decimal? Percent { get; set; }
    public decimal? Amount { get; set; }
    public bool RequiresReason { get; set; }
    public bool RequiresManager { get; set; }
    /// <summary>
    /// Defaults to Both, so a new preset shows at the product level and at the cart level.
    /// </summary>
    public PosDiscountScope Scope { get; set; } = PosDiscountScope.Both;
    public int SortOrder { get; set; }
}

/// <summary>
/// Użytkownik POS (login + PIN). PIN jest hashowany (salt + iteracje per rekord);
/// <see cref="PinAlgo"/> wersjonuje algorytm, żeby jego zmiana nie wymagała migracji tabeli.
/// <see cref="FailedAttempts"/>/<see cref="LockedUntil"/> implementują 3-then-lock.
/// </summary>
public sealed class PosUser
{
    public int Id { get; set; }
    [Required, MaxLength(32)] public string Name { get; set; } = "";
    /// <summary>
    /// Hash and salt are kept as text, so their encoding must fit 100 and 50 characters.
    /// </summary>
    [Required, MaxLength(100)] public string PinHash { get; set; } = "";
    [Required, MaxLength(50)] public string PinSalt { get; set; } = "";
    /// <summary>Algorytm hashowania.</summary>
    [Required, MaxLength(20)] public string PinAlgo { get; set; } = "";
    /// <summary>Liczba iteracji — per rekord, żeby dało się zaostrzyć bez migracji schematu.</summary>
    public int PinIterations { get; set; }
    public PosRole Role { get; set; }
    public bool IsActive { get; set; } = true;
    /// <summary>
    /// Counts failed PIN entries toward a lock; LockedUntil null means not locked.
    /// </summary>
    public int FailedAttempts { get; set; }
    public DateTime? LockedUntil { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? LastLoginAt { get; set; }
}

/// <summary>
/// Append-only ślad akcji wrażliwych (login fail, zmiana ceny, void, refund, drawer-no-sale,
/// eksport backup/import, blokada retry). <see cref="UserName"/> jest zdenormalizowany —
/// audit musi przetrwać usunięcie użytkownika.
/// </summary>
public sealed class PosAuditLog
{
    /// <summary>
    /// long key because the log is append-only and only grows.
    /// </summary>
    public long Id { get; set; }
    [Required, MaxLength(40)] public string Action { get; set; } = "";
    public DateTime At { get; set; }
    /// <summary>
    /// Not a foreign key requirement; the id may point to a user that no longer exists, which is
    /// why UserName is copied.
    /// </summary>
    public int? UserId { get; set; }
    [MaxLength(32)] public string? UserName { get; set; }
    /// <summary>Szczegóły, także JSON dla struktur.</summary>
    [MaxLength(2000)] public string? Details { get; set; }
    /// <summary>Powiązanie z dokumentem — opcjonalne.</summary>
    [MaxLength(50)] public string? ReceiptId { get; set; }
}

/// <summary>Ślad transakcji kartowych, także blokad i błędów.</summary>
public sealed class PosPaymentRecord
{
    public int Id { get; set; }
    /// <summary>
    /// One key per payment attempt, so a retry after a timeout can find the existing record instead
    /// of charging again.
    /// </summary>
    [Required, MaxLength(64)] public string IdempotencyKey { get; set; } = "";
    [Required, MaxLength(20)] public string Method { get; set; } = "";
    [Required, MaxLength(40)] public string Provider { get; set; } = "";
    [MaxLength(50)] public string? KasaReceiptId { get; set; }
    /// <summary>
    /// Same unit as the rest of the money fields in this model; keep it consistent with the receipt
    /// total.
    /// </summary>
    public decimal Amount { get; set; }
    public PaymentTerminalStatus Status { get; set; }
    [MaxLength(40)] public string? AuthCode { get; set; }
    [MaxLength(30)] public string? MaskedPan { get; set; }
    [MaxLength(100)] public string? ProviderTransactionId { get; set; }
    [MaxLength(500)] public string? Message { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}

/// <summary>
/// Zawieszony koszyk (Holds) — stan koszyka w <see cref="Json"/>. <see cref="Name"/> opcjonalna etykieta kelnera.
/// </summary>
public sealed class PosParkedCart
{
    public int Id { get; set; }
    /// <summary>
    /// Nullable but defaults to an empty string, so a new cart without a label stores "" rather
    /// than null.
    /// </summary>
    [MaxLength(60)] public string? Name { get; set; } = "";
    [Required] public string Json { get; set; } = "";
    public DateTime CreatedAt { get; set; }
    public int? UserId { get; set; }
    [MaxLength(32)] public string? UserName { get; set; }
    /// <summary>
    /// Copy of the cart total kept next to the JSON, so the list can show it without deserializing.
    /// </summary>
    public decimal Total { get; set; }
}

/// <summary>JSON-backed ustawienia POS (single row, Id=1).</summary>
public sealed class PosSettingsRow
{
    /// <summary>
    /// Only the row with Id 1 is used; the settings live in Json, so new settings need no schema
    /// change.
    /// </summary>
    public int Id { get; set; }
    [Required] public string Json { get; set; } = "{}";
    public DateTime UpdatedAt { get; set; }
}

/// <summary>Backup przed importem produktów. Json zawiera dotychczasowe produkty i kody PLU.</summary>
public sealed class PosImportBackup
{
    public int Id { get; set; }
    [MaxLength(260)] public string FileName { get; set; } = "";
    [MaxLength(500)] public string Summary { get; set; } = "";
    [Required] public string Json { get; set; } = "";
    public DateTime CreatedAt { get; set; }
    /// <summary>
    /// Set when the backup was restored; null means the import can still be undone.
    /// </summary>
    public DateTime? UndoneAt { get; set; }
}
