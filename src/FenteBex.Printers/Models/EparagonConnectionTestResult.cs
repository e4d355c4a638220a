namespace FenteBex.Printers.Models;

/// <summary>
/// Wynik testu połączenia drukarki z serwerem e-paragonów.
/// </summary>
public class EparagonConnectionTestResult
{
    /// <summary>Czas testu w ms.</summary>
    public long ElapsedMs { get; set; }

    /// <summary>Kod odpowiedzi aplikacyjnej serwera; <c>null</c>, gdy nie doszło do wymiany aplikacyjnej.</summary>
    public int? ApplicationCode { get; set; }

    /// <summary>Status HTTP z odpowiedzi serwera; `null`, gdy nie doszło do HTTP.</summary>
    public int? HttpCode { get; set; }

    /// <summary>Kod komunikacji drukarki. `0` = połączenie prawidłowe.</summary>
    public int? CurlCode { get; set; }

    /// <summary>Połączenie zakończyło się powodzeniem. To nie potwierdza autoryzacji konta.</summary>
    public bool ConnectionOk => CurlCode == 0;
    /// <summary>
    /// Kept unparsed for diagnostics when the codes above are null.
    /// </summary>
    public string RawResponse { get; set; } = "";
}
