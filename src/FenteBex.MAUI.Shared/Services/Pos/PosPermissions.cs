using FenteBex.MAUI.Shared.Data;

namespace FenteBex.MAUI.Shared.Services.Pos;

/// <summary>
/// Uprawnienia POS-a — decyzje czyste (bez DB, bez serwisów), żeby były testowalne.
/// Menedżer przechodzi każde pytanie; kasa bez kasjerów (<c>null</c>) dostaje starą ścieżkę:
/// PIN menedżera tylko przy operacjach zarządczych.
/// </summary>
public static class PosPermissions
{
    /// <param name="settings">bez niego decyzja zakłada wartości domyślne</param>
    public static PosAccess Check(PosUserInfo user, PosPermission permission, PosSettings settings = null)
    {
        // Without a cashier, only price changes, receipt cancellation and the daily report ask for
        // a manager; every other permission, including ones cashiers are refused, is allowed.
        if (user == null)
            return IsManagement(permission) ? PosAccess.NeedsManager : PosAccess.Allowed;  // stara droga: pos bez kasjerów
        if (user.IsManager)
            return PosAccess.Allowed;

        return permission switch
        {
            PosPermission.Sell or PosPermission.ParkCart or PosPermission.DiscountWithinThreshold
              or PosPermission.RemoveLine or PosPermission.Reprint => PosAccess.Allowed,
            // kłódka na przycisk Cena w koszyku — ustawiana w ustawieniach
            PosPermission.SetPriceAtSale => settings?.CashierCanSetPriceAtSale ?? true ? PosAccess.Allowed : PosAccess.Denied,
            PosPermission.DiscountAboveThreshold or PosPermission.DiscountCustomAmount or PosPermission.DiscountGratis
              or PosPermission.ChangePrice or PosPermission.CancelReceipt or PosPermission.DailyReport => PosAccess.NeedsManager,
            // cudze paragony i raport zmiany wszystkich kasjerów to domena menedżera — kasjer ich nie dostaje
            PosPermission.ViewAllReceipts or PosPermission.ShiftReportAll => PosAccess.Denied,
            _ => PosAccess.Denied
        };
    }

    public static bool IsManagement(PosPermission permission) =>
        permission is PosPermission.ChangePrice or PosPermission.CancelReceipt or PosPermission.DailyReport;

    /// <summary>
    /// Mapuje rabat na właściwe uprawnienie: 100% to gratis, preset wymagający menedżera — ponad próg,
    /// kwota wpisana ręcznie — kwota własna, reszta według progu bez PIN-u z ustawień.
    /// </summary>
    public static PosPermission DiscountPermission(PosDiscountMode mode, decimal value, decimal baseValue, bool isPreset, bool presetRequiresManager, PosSettings settings)
    {
        // A 100% percent discount is treated as gratis before any other rule, even for presets.
        if (mode == PosDiscountMode.Percent && value >= 100m)
            return PosPermission.DiscountGratis;
        if (presetRequiresManager)
            return PosPermission.DiscountAboveThreshold;
        if (mode == PosDiscountMode.Amount && !isPreset)
            return PosPermission.DiscountCustomAmount;

        // Amount discounts are turned into a percentage of baseValue before comparing with the
        // threshold; the comparison is inclusive, so a discount equal to the threshold needs no
        // manager.
        var percent = mode == PosDiscountMode.Percent ? value : PosCartCalculator.PercentOf(value, baseValue);
        // settings is dereferenced here, so callers must pass it whenever this line is reached.
        return percent <= settings.DiscountWithoutManagerPercent ? PosPermission.DiscountWithinThreshold : PosPermission.DiscountAboveThreshold;
    }
}
