namespace FenteBex.Printers
{
    /// <summary>
    /// Platforma sprzedażowa (OMS), z której program pobiera paragony. Wartość 0 to platforma
    /// domyślna (Sellasist) — tak zapisują ją istniejące ustawienia.
    /// </summary>
    public enum ApplicationType
    {
        Sellasist = 0,
        Baselinker = 1,
        Apilo = 2
    }

    /// <summary>
    /// Program magazynowy (ERP), z którego program pobiera paragony; <see cref="None"/> — bez ERP,
    /// dokumenty pochodzą z platformy sprzedażowej.
    /// </summary>
    public enum ErpProviderType
    {
        None = 0,
        Subiekt = 1,
        Nexo = 2,
        Optima = 3
    }
}
