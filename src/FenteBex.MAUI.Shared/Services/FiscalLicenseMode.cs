using BradeZo;

namespace FenteBex.MAUI.Shared.Services;

/// <summary>
/// Co licencja pozwala fiskalizować. Bez przyznanej licencji nie wystawiamy żadnego paragonu.
/// </summary>
public sealed class FiscalLicenseMode(LicenseState license)
{
    /// <summary>Licencja przyznana — wolno wystawiać paragony.</summary>
    public bool CanFiscalize => license.CurrentDecision().Granted;

    /// <summary>Dlaczego nie wolno fiskalizować (pusty, gdy wolno).</summary>
    public string DenyReason
    {
        get
        {
            var decision = license.CurrentDecision();
            return decision.Granted ? "" : "Brak ważnej licencji: " + decision.Reason;
        }
    }

    /// <summary>
    /// Licencja tylko na wydruki papierowe (bez e-paragonów). Biblioteka licencji nie zwraca
    /// rodzaju licencji, więc przyznana licencja jest pełna.
    /// </summary>
    public bool IsPaperOnly => false;
}
