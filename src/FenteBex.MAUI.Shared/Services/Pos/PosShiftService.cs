namespace FenteBex.MAUI.Shared.Services.Pos;

/// <summary>Wiersz raportu „z podziałem na kasjerów".</summary>
public sealed record PosShiftCashierRow(string Cashier, int Receipts, decimal Total, decimal Discounts, IReadOnlyList<PosShiftPayment> Payments);

/// <summary>Raport zmiany (kadra kasowa): dzień, podział na kasjerów, sumy i płatności.</summary>
public sealed record PosShiftReport(
    DateOnly Day,
    IReadOnlyList<PosShiftCashierRow> Cashiers,
    int Receipts,
    decimal Total,
    decimal Discounts,
    IReadOnlyList<PosShiftPayment> Payments,
    int NotIssued);

/// <summary>Płatność raportu: forma, razem i liczba dokumentów.</summary>
public sealed record PosShiftPayment(string Method, int Receipts, decimal Total);
