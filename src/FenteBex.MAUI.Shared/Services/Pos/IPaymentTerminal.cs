namespace FenteBex.MAUI.Shared.Services.Pos;


/// <param name="IdempotencyKey">Unikalny dla transakcji.</param>
/// <param name="Currency">ISO 4217.</param>
public sealed record PaymentRequest(string IdempotencyKey, decimal Amount, string Currency, string? Reference);


/// <param name="AuthCode">Kod autoryzacji z terminala — na paragon.</param>
/// <param name="MaskedPan">Maskowany numer karty — na paragon.</param>
/// <param name="ProviderTransactionId">Id transakcji po stronie dostawcy.</param>
/// <param name="Message">Dla komunikatu kasjerowi (np. odmowa z terminala).</param>
public sealed record PaymentResult(
    PaymentTerminalStatus Status,
    string? AuthCode,
    string? MaskedPan,
    string? ProviderTransactionId,
    string? Message);

/// <summary>Terminal płatniczy (karta, BLIK). <see cref="IsManual"/>: kasjer sam potwierdza płatność.</summary>
public interface IPaymentTerminal
{
    string Name { get; }

    bool IsManual { get; }

    Task<PaymentResult> StartAsync(PaymentRequest req, CancellationToken ct);

    Task<PaymentResult> GetStatusAsync(string idempotencyKey, CancellationToken ct);

    Task<bool> CancelAsync(string idempotencyKey, CancellationToken ct);
}
