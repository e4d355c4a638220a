namespace FenteBex.MAUI.Shared.Services.Pos;

using BradeZo;

/// <summary>
/// Reguły licencji dla ekranu kasy: czy wolno użyć własnego logotypu oraz powiadomienie
/// o każdej zmianie stanu <see cref="LicenseState"/>.
/// </summary>
public sealed class KasaLicense : IDisposable
{
    /// <summary>Adres strony z pakietami do kupienia.</summary>
    public const string PackagesUrl = "https://cart.easy.tools/customer/products";

    private readonly PersonalizationService _personalization;
    private readonly LicenseState _license;

    public KasaLicense(PersonalizationService personalization, LicenseState license)
    {
        _personalization = personalization;
        _license = license;
        // Subscribed for this object's lifetime; Dispose must run or LicenseState keeps a
        // reference to it.
        _license.Changed += OnLicenseChanged;
    }

    /// <summary>Czy kasa może stawiać własny logotyp na wydrukach.</summary>
    public bool Allowed => _personalization.LogoAllowed;

    /// <summary>Stan licencji się zmienił — odczytaj stan ponownie.</summary>
    public event Action? Changed;

    private void OnLicenseChanged()
    {
        // Carries no data; listeners re-query the state themselves.
        Changed?.Invoke();
    }

    public void Dispose()
    {
        _license.Changed -= OnLicenseChanged;
    }
}
