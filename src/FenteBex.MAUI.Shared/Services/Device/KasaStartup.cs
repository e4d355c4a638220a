using Microsoft.Extensions.Logging;

namespace FenteBex.MAUI.Shared.Services.Device;
/// <summary>
/// Decyzja przy starcie: otworzyć kasę zamiast strony głównej?
/// <para>
/// Urządzenie ustawione do pracy jako kasa (<c>RunAsKasa</c>) po starcie otwiera kasę
/// zamiast strony głównej.
/// </para>
/// <para>
/// Tylko raz na sesję: stąd <c>sessionStorage</c> w przeglądarce (znika z kartą).
/// Świadome wyjście z kasy nie wchodzi w pętlę.
/// </para>
/// </summary>
public sealed class KasaStartup(
    IPosDeviceSettings device,
    IDeviceSettingsStore store,
    ILogger<KasaStartup> log)
{
    /// <summary>
    /// The flag key is shared by ShouldOpenKasaAsync and OnKasaOpenedAsync, so opening the register
    /// by hand also blocks a later automatic open in this session.
    /// </summary>
    public const string SessionFlag = "ab.kasa.start";

    /// <returns><c>true</c> gdy trzeba otworzyć kasę zamiast strony głównej.</returns>
    public async Task<bool> ShouldOpenKasaAsync(CancellationToken ct = default)
    {
        try
        {
            var settings = await device.GetAsync(ct);
            if (!settings.RunAsKasa)
                return false;

            // After the first automatic open the flag is set, so leaving the register and going
            // back to the home page does not reopen it.
            var opened = await store.MarkSessionFlagAsync(SessionFlag, ct);
            if (opened)
                log.LogInformation("Uruchamianie jako kasa — otwieram kasę");
            return opened;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            log.LogDebug(ex, "Sprawdzenie startu w kasie nie powiodło się — zostaje strona główna");
            return false;
        }
    }

    /// <summary>
    /// Kasa otwarta: ustawia znacznik sesji, a adres z <c>?kiosk=1</c> zapisuje,
    /// że to urządzenie uruchamia się jako kasa. Zwraca aktualne ustawienia.
    /// </summary>
    public async Task<PosDeviceSettings> OnKasaOpenedAsync(bool kioskQuery,
        CancellationToken ct = default)
    {
        // Errors reading settings are not caught here, unlike the flag write below.
        var settings = await device.GetAsync(ct);

        try
        {
            await store.MarkSessionFlagAsync(SessionFlag, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            log.LogDebug(ex, "Znacznik sesji kasy");
        }

        // The query only ever turns RunAsKasa on; it never clears it.
        if (kioskQuery && !settings.RunAsKasa)
        {
            settings = settings with { RunAsKasa = true };
            await device.SaveAsync(settings, ct);
            log.LogInformation("Adres kasy z ?kiosk=1 — to urządzenie uruchamia się teraz jako kasa");
        }

        return settings;
    }

    /// <summary>
    /// Czy adres zawiera parametr <c>kiosk</c> o wartości pustej, <c>1</c>,
    /// <c>true</c> albo <c>tak</c>.
    /// </summary>
    public static bool HasKioskQuery(string? uri)
    {
        // The pattern assigns i only when uri is non-empty, and i is used only after that check
        // passes.
        if (string.IsNullOrEmpty(uri) || uri.IndexOf('?') is var i && i < 0)
            return false;

        // The fragment is cut off before pairs are split, so "?a=1#kiosk=1" is not a match. Only
        // the first kiosk parameter decides.
        foreach (var pair in uri[(i + 1)..].Split('#', 2)[0].Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var kv = pair.Split('=', 2);
            if (kv[0].Equals("kiosk", StringComparison.OrdinalIgnoreCase))
            {
                // A bare "kiosk" with no '=' counts as "1"; "kiosk=0" returns false.
                var value = kv.Length > 1 ? Uri.UnescapeDataString(kv[1]) : "1";
                return value is "" or "1" ||
                       value.Equals("true", StringComparison.OrdinalIgnoreCase) ||
                       value.Equals("tak", StringComparison.OrdinalIgnoreCase);
            }
        }
        return false;
    }
}
