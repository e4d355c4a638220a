using Microsoft.Extensions.Logging;

namespace FenteBex.MAUI.Shared.Services.Device;

/// <summary>
/// Wspólny tryb kasy dla kilku ekranów naraz: włączany przy pierwszym trzymającym,
/// wyłączany z opóźnieniem po zwolnieniu ostatniego, żeby przejście między stronami
/// kasy nie wychodziło z trybu.
/// </summary>
public sealed class KasaKioskSession(
    IKioskMode kiosk,
    TimeProvider time,
    ILogger<KasaKioskSession> log)
{
    public static readonly TimeSpan ExitDelay = TimeSpan.FromMilliseconds(1500);

    private readonly object _sync = new();
    private int _holders;
    private int _generation;
    private KioskOptions? _active;

    /// <summary>Trzyma tryb kasy; włącza go, gdy opcje się zmieniły.</summary>
    public async Task HoldAsync(KioskOptions options)
    {
        bool changed;
        lock (_sync)
        {
            // Every holder must be matched by a ReleaseAsync, or the mode is never left.
            _holders++;
            // Bumping the generation invalidates any pending delayed exit started by an earlier
            // release.
            _generation++;
            // Record equality compares values, so holding again with equal options does not call
            // EnterAsync again.
            changed = _active != options;
            _active = options;
        }

        if (changed)
            await kiosk.EnterAsync(options);
    }

    /// <summary>Zmienia opcje aktywnego trybu kasy. Bez aktywnego trybu nic nie robi.</summary>
    public async Task UpdateAsync(KioskOptions options)
    {
        lock (_sync)
        {
            // The mode is inactive only after an exit, so Update cannot turn it on by itself.
            if (_active is null || _active == options)
                return;
            _active = options;
        }

        await kiosk.EnterAsync(options);
    }

    /// <summary>
    /// Zwalnia tryb kasy; ostatni trzymający wyłącza go po <see cref="ExitDelay"/>
    /// (albo od razu), o ile w międzyczasie nikt go znów nie przejął.
    /// </summary>
    public async Task ReleaseAsync(bool immediately = false)
    {
        int generation;
        lock (_sync)
        {
            // Extra releases never push the count below zero.
            if (_holders > 0)
                _holders--;
            if (_holders > 0)
                return;
            generation = ++_generation;
        }

        if (!immediately)
        {
            try
            {
                // A cancellation surfacing from the delay returns without exiting.
                await Task.Delay(ExitDelay, time);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }

        lock (_sync)
        {
            // Exit proceeds only if no one held or released again during the delay; otherwise a
            // newer release or a holder owns the decision.
            if (_holders > 0 || generation != _generation || _active is null)
                return;
            _active = null;
        }

        try
        {
            await kiosk.ExitAsync();
        }
        catch (Exception ex)
        {
            // Exit failures are swallowed; _active is already null, so a later Hold enters again.
            log.LogDebug(ex, "Wyjście z trybu kasy");
        }
    }
}
