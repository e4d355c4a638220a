using FenteBex.Printers;

namespace FenteBex.MAUI.Shared.Services.Pos.Oms;

/// <summary>Platforma sklepu, z którą kasa wymienia katalog i zamówienia.</summary>
public enum PosOmsKind { BaseLinker, Sellasist }

/// <summary>Co zrobić z zamówieniem ze sklepu, które mogła już zafiskalizować kasa.</summary>
public enum PosOmsGuardAction { Proceed, Defer, MarkIssued }

/// <summary>Bramka kasy do platformy sklepu: katalog, słowniki i zamówienia ze sprzedaży w kasie.</summary>
public interface IPosOmsGateway
{
    PosOmsKind Kind { get; }

    /// <summary>Łączna liczba wysłanych zapytań.</summary>
    int RequestCount { get; }

    Task<PosOmsCatalog> GetCatalogAsync(PosOmsCatalogRequest request, CancellationToken ct);

    /// <summary>Zmiany od <paramref name="sinceUtc"/>; null = trzeba pobrać cały katalog.</summary>
    Task<IReadOnlyList<PosOmsCatalogItem>?> GetChangedItemsAsync(PosOmsCatalogRequest request, DateTime sinceUtc, CancellationToken ct);

    Task<IReadOnlyList<PosOmsOption>> GetInventoriesAsync(CancellationToken ct);

    Task<IReadOnlyList<PosOmsOption>> GetWarehousesAsync(string? inventoryId, CancellationToken ct);

    Task<IReadOnlyList<PosOmsOption>> GetPriceGroupsAsync(string? inventoryId, CancellationToken ct);

    Task<IReadOnlyList<PosOmsOption>> GetStatusesAsync(CancellationToken ct);

    Task<IReadOnlyList<PosOmsOption>> GetPaymentMethodsAsync(CancellationToken ct);

    Task<IReadOnlyList<PosOmsOption>> GetDeliveryMethodsAsync(CancellationToken ct);

    /// <summary>Zakłada zamówienie jednym zapytaniem; zwraca jego numer w sklepie.</summary>
    Task<string> CreateOrderAsync(PosOmsOrderDraft draft, CancellationToken ct);

    /// <summary>Szuka zamówienia ze znacznikiem kasy w polu <paramref name="markerFieldId"/>.</summary>
    Task<string?> FindOrderByMarkerAsync(string markerPrefix, int markerFieldId, string? statusId, DateTime fromUtc, CancellationToken ct);
}

/// <summary>Tworzy bramkę dla bieżących ustawień; null, gdy sklep nie jest skonfigurowany.</summary>
public interface IPosOmsGatewayFactory
{
    IPosOmsGateway? Create(FiscalUserSettings settings);
}
