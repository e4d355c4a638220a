namespace FenteBex.MAUI.Shared.Services.Pos;


/// <summary>
/// Ręczne potwierdzenie płatności przez kasjera: płatność jest zawsze zaakceptowana.
/// </summary>
public sealed class ManualPaymentTerminal : IPaymentTerminal
{
    /// <summary>Nazwa dostawcy płatności.</summary>
    public const string ProviderName = "Ręczny";

    public string Name => ProviderName;

    public bool IsManual => true;

    /// <summary>
    /// Approves without contacting any terminal or checking amount, currency or key; only a null
    /// request is rejected.
    /// </summary>
    public Task<PaymentResult> StartAsync(PaymentRequest req, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(req);
        // Auth code, masked PAN and provider id are all null, so a receipt has no card details to
        // print.
        return Task.FromResult(new PaymentResult(
            PaymentTerminalStatus.Approved,
            AuthCode: null,
            MaskedPan: null,
            ProviderTransactionId: null,
            Message: "Potwierdzone przez kasjera."));
    }

    /// <summary>Bez terminala nie ma czego odpytywać — zawsze Approved.</summary>
    public Task<PaymentResult> GetStatusAsync(string idempotencyKey, CancellationToken ct)
    {
        // Approved for any key, including one never passed to StartAsync.
        return Task.FromResult(new PaymentResult(
            PaymentTerminalStatus.Approved,
            AuthCode: null,
            MaskedPan: null,
            ProviderTransactionId: null,
            Message: null));
    }

    /// <summary>Nie ma co anulować; true bez efektu.</summary>
    public Task<bool> CancelAsync(string idempotencyKey, CancellationToken ct)
    {
        return Task.FromResult(true);
    }
}
