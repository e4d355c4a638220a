using FenteBex.MAUI.Shared.Data;
using FenteBex.Printers;
using Microsoft.EntityFrameworkCore;

namespace FenteBex.MAUI.Shared.Services.Pos.Oms;

/// <summary>
/// Mapowanie `ApplicationType` → rodzaj bramki OMS. Jawna tabela zamiast konwencji.
/// </summary>
public static class PosOmsKinds
{
    /// <summary>
    /// Anything other than Sellasist falls to BaseLinker, so a new kind added to the enum would be
    /// named as BaseLinker.
    /// </summary>
    public static string Name(PosOmsKind kind) => kind == PosOmsKind.Sellasist ? "Sellasist" : "BaseLinker";

    public static string Label(PosOmsKind kind) => kind == PosOmsKind.Sellasist ? "Sellasist" : "Base";

    /// <summary>
    /// Bramka dla wybranych ustawień — `null`, gdy dostawca nie jest zewnętrznym API
    /// albo brak tokenu API.
    /// </summary>
    public static PosOmsKind? FromSettings(FiscalUserSettings settings)
    {
        // Without the external-API provider or a non-blank token no gateway kind is chosen,
        // whatever the application type.
        if (settings.ErpProvider != ErpProviderType.None || string.IsNullOrWhiteSpace(settings.TokenAPI))
            return null;
        return FromApplicationType(settings.ApplicationType);
    }

    /// <summary>
    /// Only these two application types map to a gateway; all others give null and the factory
    /// returns no gateway.
    /// </summary>
    public static PosOmsKind? FromApplicationType(ApplicationType type) => type switch
    {
        ApplicationType.Sellasist => PosOmsKind.Sellasist,
        ApplicationType.Baselinker => PosOmsKind.BaseLinker,
        _ => null,
    };

    /// <summary>Pochodzenie produktu w katalogu dla danej platformy.</summary>
    public static PosProductOrigin Origin(PosOmsKind kind) => kind == PosOmsKind.Sellasist ? PosProductOrigin.Sellasist : PosProductOrigin.BaseLinker;

    /// <summary>Skąd brany jest katalog — ta sama platforma co magazyn.</summary>
    public static PosCatalogSource CatalogSource(PosOmsKind kind) => kind == PosOmsKind.Sellasist ? PosCatalogSource.Sellasist : PosCatalogSource.BaseLinker;
}

/// <summary>
/// Opcja do wyboru w ustawieniach: <see cref="Id"/> to identyfikator w sklepie, <see cref="Name"/> jego nazwa.
/// </summary>
public sealed record PosOmsOption(string Id, string Name);

/// <summary>Pozycja katalogu ściągnięta ze sklepu — wejście dla <see cref="PosCatalogSyncService"/>.</summary>
public sealed record PosOmsCatalogItem
{
    /// <summary>Id pozycji w sklepie.</summary>
    public required string ExternalId { get; init; }

    /// <summary>Id wariantu/kombinacji — puste = pozycja bez wariantów.</summary>
    public string ExternalVariantId { get; init; } = "";

    public required string Name { get; init; }

    /// <summary>Stawka w procentach (`-1` = ZW).</summary>
    public decimal? TaxRate { get; init; }

    public decimal Price { get; init; }

    public string? Sku { get; init; }

    public string? Ean { get; init; }

    public decimal? Stock { get; init; }

    public string? ImageUrl { get; init; }

    public string? Category { get; init; }

    public string? VariantGroup { get; init; }

    public bool Archived { get; init; }
}
