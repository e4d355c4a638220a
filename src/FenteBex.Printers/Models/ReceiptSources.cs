namespace FenteBex.Printers.Models;

/// <summary>Możliwe wartości <see cref="Receipt.Source"/>.</summary>
public static class ReceiptSources
{
    public const string Oms = "OMS";
    public const string Erp = "ERP";
    public const string Api = "API";
    public const string Kasa = "KASA";

    /// <summary>Czy paragon pochodzi z API lub KASA.</summary>
    public static bool IsIssuedInApp(string? source) =>
        source == Api || source == Kasa;
}
