using Microsoft.Extensions.Logging;
using FenteBex.MAUI.Shared.Services.Pos;

namespace FenteBex.MAUI.Shared.Services.Device;

/// <summary>Host bez okna PIN-u — zgoda udzielana od razu.</summary>
public sealed class NoPinKasaEnableApproval : IKasaEnableApproval
{
    public Task<bool> RequestEnableKioskAsync(CancellationToken ct = default)
        => Task.FromResult(true);
}

/// <summary>Oczekujące żądanie zgody — host pokazuje okno z PIN-em kierownika.</summary>
public sealed class KasaEnableRequest
{
    /// <summary>
    /// Continuations run asynchronously, so Approve or Cancel called from UI code does not run the
    /// requester's continuation inline.
    /// </summary>
    private readonly TaskCompletionSource<bool> _done = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public Task<bool> Completion => _done.Task;

    /// <summary>Brak licencji na kasę — zatwierdzenie nie włącza trybu kasy.</summary>
    public bool NoLicense { get; init; }

    /// <summary>
    /// Only the first of Approve and Cancel counts; later calls are ignored.
    /// </summary>
    public void Approve() => _done.TrySetResult(true);
    public void Cancel() => _done.TrySetResult(false);
}

/// <summary>
/// Zgoda przez PIN kierownika w oknie hosta. Bez podpiętego okna odmawia.
/// </summary>
public sealed class PinKasaEnableApproval(
    IServiceProvider services,
    ILogger<PinKasaEnableApproval> log) : IKasaEnableApproval
{
    public KasaEnableRequest? Pending { get; private set; }

    /// <summary>Okno PIN-u podpięte na stronie hosta.</summary>
    public bool HostAttached { get; set; }

    public event Action? Changed;

    public async Task<bool> RequestEnableKioskAsync(CancellationToken ct = default)
    {
        if (!HostAttached)
        {
            log.LogWarning("Włączenie trybu kasy bez okna PIN-u kierownika na stronie — odmowa");
            return false;
        }

        // A joined request gets the raw approval result without the license check and without its
        // own cancellation.
        if (Pending is not null)
        {
            // Druga prośba w tym samym czasie dołącza do oczekującej,
            // nie otwiera drugiego okna.
            return await Pending.Completion.ConfigureAwait(false);
        }

        var licenses = services.GetService(typeof(KasaLicense)) as KasaLicense;
        // Without a registered KasaLicense the request is marked as unlicensed; the window still
        // opens but approval cannot return true.
        var request = new KasaEnableRequest { NoLicense = licenses is null || !licenses.Allowed };
        Pending = request;
        Changed?.Invoke();

        // Cancelling the token completes the request as refused and also refuses any joined
        // callers.
        using var registration = ct.Register(request.Cancel);
        try
        {
            var ok = await request.Completion.ConfigureAwait(false);
            log.LogInformation("Zgoda kierownika na tryb kasy: {Ok}", ok && !request.NoLicense);
            return ok && !request.NoLicense;
        }
        finally
        {
            // Pending is cleared whatever the outcome, so the next request opens a fresh window.
            Pending = null;
            Changed?.Invoke();
        }
    }
}
