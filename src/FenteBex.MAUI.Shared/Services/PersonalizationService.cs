using BradeZo;
using FenteBex.MAUI.Shared.FiscalHelper;
using Microsoft.Extensions.Logging;

namespace FenteBex.MAUI.Shared.Services;

/// <summary>Czy licencja pozwala wysyłać e-paragon jako link.</summary>
public interface IEReceiptLinkEligibility
{
    bool EReceiptLinkAllowed { get; }
}

/// <summary>
/// Personalizacja wydruków i PDF-ów (logo firmy, white label) — tylko z przyznaną licencją.
/// </summary>
public sealed class PersonalizationService : IEReceiptLinkEligibility
{
    private readonly LicenseState _license;
    private readonly FiscalSettingsResolver _settings;
    private readonly ILogger<PersonalizationService> _log;

    /// <summary>Zmienił się stan licencji, a z nim to, co wolno.</summary>
    public event Action? Changed;

    public PersonalizationService(LicenseState license, FiscalSettingsResolver settings, ILogger<PersonalizationService> log)
    {
        _license = license;
        _settings = settings;
        _log = log;
        _license.Changed += () => Changed?.Invoke();
    }

    public bool LogoAllowed => _license.CurrentDecision().Granted;

    public bool WhiteLabelAllowed => _license.CurrentDecision().Granted;

    public bool EReceiptLinkAllowed => _license.CurrentDecision().Granted;

    /// <summary>Logo i white label do PDF-a e-paragonu; bez licencji — bez logo i z oznaczeniem producenta.</summary>
    public (byte[]? Logo, bool WhiteLabel) ResolveForPdf()
    {
        if (!LogoAllowed)
            return (null, WhiteLabelAllowed);

        var base64 = _settings.GetFiscalUserSettings().CompanyLogoBase64;
        if (string.IsNullOrWhiteSpace(base64))
            return (null, WhiteLabelAllowed);

        try
        {
            return (Convert.FromBase64String(base64), WhiteLabelAllowed);
        }
        catch (FormatException ex)
        {
            _log.LogWarning(ex, "Logo firmy w ustawieniach jest uszkodzone — PDF bez logo.");
            return (null, WhiteLabelAllowed);
        }
    }
}
